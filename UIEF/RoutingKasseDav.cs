/*
 * Assigns a Dav to a Kasse for a span starting at GueltigAb; GueltigBis may be null.
 */
namespace UI.EF
{
    public class RoutingKasseDav
    {
        public string? Kasse { get; set; }

        public string? Dav { get; set; }

        public DateTime GueltigAb { get; set; }

        public DateTime? GueltigBis { get; set; }
    }
}
