/*
 * Maps the program's entities onto tables of one SQLite database through Entity Framework Core,
 * and adds static helpers that run raw SQL on their own connections. Both paths read the same
 * static connection string. It must be set through SetConnectionstring or the string constructor
 * before any context is used or any helper runs. The helpers open, use and dispose a fresh
 * connection on each call. The counter methods for transfer and file sequence numbers only change
 * tracked entities, so nothing is stored until the caller saves the context.
 */
using Norbemex.Smv;
using Norbemex.Smv.Crosscutting.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

#nullable disable

namespace UI.EF
{
    public class eSMVContext : DbContext
    {
        /// <summary>
        /// Shared by every context instance and every static helper. Whichever constructor call or
        /// SetConnectionstring call writes it last decides the database for everything that
        /// connects afterwards.
        /// </summary>
        internal static string connectionstring;

        /// <summary>
        /// Relies on the static connection string having been set earlier, because OnConfiguring
        /// reads it from there.
        /// </summary>
        public eSMVContext()
        {
        }

        /// <summary>
        /// Writes the static field rather than an instance field, so this also redirects other
        /// contexts created later and all static helpers.
        /// </summary>
        public eSMVContext(string connectionString)
        {
            connectionstring = connectionString;
        }

        public virtual DbSet<Krankenkasse> Krankenkassen { get; set; }
        public virtual DbSet<Annahmestelle> Annahmestellen { get; set; }
        public virtual DbSet<SendungHochschule> SendungenHochschule { get; set; }
        public virtual DbSet<SendungKrankenkasse> SendungenKrankenkasse { get; set; }
        public virtual DbSet<MeldungHochschule> MeldungenHochschule { get; set; }
        public virtual DbSet<MeldungKrankenkasse> MeldungenKrankenkassen { get; set; }
        public virtual DbSet<Routing> Routings { get; set; }
        public virtual DbSet<RoutingKasseDav> RoutingKasseDavs { get; set; }
        public virtual DbSet<Student> Students { get; set; }
        public virtual DbSet<Transfer> Transfers { get; set; }
        public virtual DbSet<Verarbeitungsergebnis> Verarbeitungsergebnisse { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The SQLite provider is added only when the builder has no provider yet. Neither
            // constructor here passes options to the base class.
            if (!optionsBuilder.IsConfigured)
            {
                optionsBuilder.UseSqlite(connectionstring);
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Krankenkasse>(entity =>
            {
                entity.HasKey(e => e.Betriebsnummer);

                entity.ToTable("Krankenkasse");

                // Stored as text through EF's built-in string converter, so the column holds a
                // formatted value rather than a native date.
                entity.Property(e => e.GueltigAb).HasConversion<string>();
            });

            modelBuilder.Entity<Annahmestelle>(entity =>
            {
                entity.HasKey(e => e.Betriebsnummer);

                entity.ToTable("Annahmestelle");
            });

            modelBuilder.Entity<SendungHochschule>(entity =>
            {
                entity.HasKey(e => e.Id);

                entity.ToTable("SendungHochschule");

                entity.HasIndex(e => e.Id, "IX_Sendung_Id")
                    .IsUnique();

                entity.HasMany(d => d.MeldungenHochschule)
                    .WithOne(p => p.Sendung)
                    .HasForeignKey(d => d.SendungId);

                // One-to-one with the foreign key on SendungHochschule and no navigation back.
                // Compare the Krankenkasse mapping below, where the foreign key lives on
                // Verarbeitungsergebnis instead.
                entity.HasOne(d => d.Verarbeitungsergebnis)
                    .WithOne()
                    .HasForeignKey<SendungHochschule>(p => p.VerarbeitungsergebnisId);

                // Dav refers to Annahmestelle's key, which is Betriebsnummer because of the HasKey
                // call above.
                entity.HasOne(p => p.Annahmestelle)
                    .WithMany(d => d.SendungenHochschule)
                    .HasForeignKey(d => d.Dav);

                entity.Property(e => e.Zeitpunkt).HasConversion<string>();
            });

            modelBuilder.Entity<SendungKrankenkasse>(entity =>
            {
                entity.HasKey(e => e.Id);

                entity.ToTable("SendungKrankenkasse");

                entity.HasIndex(e => e.Id, "IX_Sendung_Id")
                    .IsUnique();

                entity.HasMany(d => d.MeldungenKrankenkasse)
                    .WithOne(p => p.Sendung)
                    .HasForeignKey(d => d.SendungId);

                entity.HasOne(d => d.Verarbeitungsergebnis)
                    .WithOne(p => p.SendungKrankenkasse)
                    .HasForeignKey<Verarbeitungsergebnis>(p => p.SendungKrankenkasseId);

                entity.Property(e => e.Zeitpunkt).HasConversion<string>();
            });

            modelBuilder.Entity<MeldungHochschule>(entity =>
            {
                // DatensatzId is also the target of the Storno and Korrektur self-references
                // below.
                entity.HasKey(e => e.DatensatzId);

                entity.ToTable("MeldungHochschule");

                entity.HasIndex(e => e.DatensatzId, "IX_Meldung_DatensatzId");

                entity.HasOne(d => d.Student)
                    .WithMany(p => p.MeldungenHochschule)
                    .HasForeignKey(d => d.StudentId);

                entity.HasOne(p => p.Kasse)
                    .WithMany(d => d.MeldungenHochschule)
                    .HasForeignKey(d => d.Krankenkasse);

                // Self-reference: a row whose StornoDatensatzId is set points at the row with that
                // DatensatzId. That row is reached as StornierteMeldung from this row, and this
                // row is reached as StornoMeldung from it.
                entity.HasOne(p => p.StornierteMeldung)
                    .WithOne(p => p.StornoMeldung)
                    .HasForeignKey<MeldungHochschule>(d => d.StornoDatensatzId);

                // Same pattern as the Storno link, through KorrekturDatensatzId,
                // KorrigierteMeldung and KorrekturMeldung.
                entity.HasOne(p => p.KorrigierteMeldung)
                    .WithOne(p => p.KorrekturMeldung)
                    .HasForeignKey<MeldungHochschule>(d => d.KorrekturDatensatzId);

                // Enum values are stored as their integer values, so renumbering the enum changes
                // what existing rows mean.
                entity.Property(e => e.Meldegrund).HasConversion<int>();

                entity.Property(e => e.Zeitpunkt).HasConversion<string>();

                entity.Property(e => e.Status).HasConversion<int>();
            });

            modelBuilder.Entity<MeldungKrankenkasse>(entity =>
            {
                entity.HasKey(e => e.Id);

                entity.ToTable("MeldungKrankenkasse");

                entity.HasOne(d => d.Student)
                    .WithMany(p => p.MeldungenKrankenkasse)
                    .HasForeignKey(d => d.StudentId);

                entity.HasOne(p => p.Kasse)
                    .WithMany(d => d.MeldungenKrankenkasse)
                    .HasForeignKey(d => d.Krankenkasse);

                entity.Property(e => e.Meldegrund).HasConversion<int>();

                entity.Property(e => e.Zeitpunkt).HasConversion<string>();

                entity.Property(e => e.DatumBearbeitung).HasConversion<string>();

                entity.Property(e => e.DatumGelesen).HasConversion<string>();

                entity.Property(e => e.Status).HasConversion<int>();
            });

            modelBuilder.Entity<Verarbeitungsergebnis>(entity =>
            {
                entity.HasKey(e => e.Id);

                entity.ToTable("Verarbeitungsergebnis");
            });

            modelBuilder.Entity<Routing>(entity =>
            {
                // One row per Verfahren and Dav pair, which matches the lookup in
                // NextDateifolgenummer and UpdateDateifolgenummer.
                entity.HasKey(e => new { e.Verfahren, e.Dav });

                entity.ToTable("Routing");

                entity.HasOne(p => p.Annahmestelle)
                    .WithMany(d => d.Routings)
                    .HasForeignKey(d => d.Dav);
            });

            modelBuilder.Entity<RoutingKasseDav>(entity =>
            {
                // GueltigAb is part of the key, so the same Kasse and Dav pair can appear once for
                // each start-of-validity value.
                entity.HasKey(e => new { e.Kasse, e.Dav, e.GueltigAb });

                entity.ToTable("RoutingKasseDav");

                entity.Property(e => e.GueltigAb).HasConversion<string>();

                entity.Property(e => e.GueltigBis).HasConversion<string>();
            });

            modelBuilder.Entity<Student>(entity =>
            {
                // No HasKey call here, so Student's key comes from EF's naming convention.
                entity.ToTable("Student");

                entity.HasOne(p => p.Kasse)
                    .WithMany(d => d.Studenten)
                    .HasForeignKey(d => d.Krankenkasse);

                // The property name differs from the column name only in case, and it is mapped to
                // KVNR explicitly.
                entity.Property(e => e.Kvnr)
                    .HasColumnName("KVNR");

                entity.Property(e => e.Geburtsdatum).HasConversion<string>();

                entity.Property(e => e.DatumEinschreibung).HasConversion<string>();

                entity.Property(e => e.DatumExmatrikulation).HasConversion<string>();

                entity.Property(e => e.DatumBeginnSemester).HasConversion<string>();

                entity.Property(e => e.DatumEndeSemester).HasConversion<string>();

                entity.Property(e => e.DatumErstellung).HasConversion<string>();

                entity.Property(e => e.DatumBearbeitung).HasConversion<string>();

                entity.Property(e => e.Status).HasConversion<int>();

                entity.Property(e => e.Kategorie).HasConversion<int>();

                // Kept on the object only and never read from or written to the database.
                entity.Ignore(e => e.IsSelected);
            });

            modelBuilder.Entity<Transfer>(entity =>
            {
                // One counter row per Verfahren, which matches the lookup in NextTransfernummer.
                entity.HasKey(e => e.Verfahren);

                entity.ToTable("Transfer");
            });
        }

        public static void SetConnectionstring(string constring)
        {
            // Affects every context and helper that connects after this call.
            connectionstring = constring;
        }

        public static string GetConnectionstring()
        {
            return connectionstring;
        }

        // Setze alle KK-Meldungen auf gelesen (eine Krankenkasse hat alle neuen Meldungen heruntergeladen)
        public static void SetAlleKKMeldungenGelesen()
        {
            Trace.Info("Setze alle KK-Meldungen auf gelesen");
            // The raw connection works outside any EF context, so tracked entities are not
            // refreshed by what it changes.
            using (SQLiteConnection conn = new SQLiteConnection(connectionstring))
            {
                conn.Open();
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    // Only rows not read yet get the current local time; earlier read dates stay.
                    // This bypasses EF, so entities already tracked in an open context keep their
                    // old value.
                    comm.CommandText = "update MeldungKrankenkasse set DatumGelesen = datetime('now', 'localtime') where DatumGelesen is null";
                    _ = comm.ExecuteNonQuery();
                }
            }
        }

        // Datenbank komprimieren und reparieren
        public static void KomprimierenReparieren()
        {
            Trace.Info("Komprimiere Datenbank");
            using (SQLiteConnection conn = new SQLiteConnection(connectionstring))
            {
                conn.Open();
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    // VACUUM rebuilds the whole database file. SQLite refuses it inside an open
                    // transaction, which is why it runs alone on a fresh connection.
                    comm.CommandText = "VACUUM";
                    _ = comm.ExecuteNonQuery();
                }
            }
        }

        // Prüft, ob die Datenbank leer ist
        public static bool IstLeer()
        {
            Trace.Info("Prüfe, ob Datenbank leer ist");
            using (SQLiteConnection conn = new SQLiteConnection(connectionstring))
            {
                conn.Open();
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    // Emptiness is judged only by the Student table. Other tables may still hold
                    // rows when this returns true.
                    comm.CommandText = "select count(*) from Student";
                    // count(*) comes back as a 64-bit integer, hence the long cast.
                    long anzahl = (long)comm.ExecuteScalar();
                    return anzahl <= 0;
                }
            }
        }

        static public void Bereinigen(int intervallMonate)
        {
            Trace.Info("Bereinige Datenbank");
            // Cutoff is the current local time minus the given months. With 6, only students
            // flagged deleted at least six months ago are removed. Zero uses the current moment,
            // and a negative value moves the cutoff into the future.
            DateTime loeschDatum = DateTime.Now.AddMonths(-intervallMonate);
            using (SQLiteConnection conn = new SQLiteConnection(connectionstring))
            {
                conn.Open();
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    // SQLite turns foreign key enforcement on per connection, so it has to be
                    // switched on for this connection before the delete. That makes the Student
                    // delete subject to the constraints and ON DELETE actions that the schema
                    // defines.
                    comm.CommandText = "pragma foreign_keys=on;";
                    _ = comm.ExecuteNonQuery();
                    comm.CommandText = "Delete from Student where IstGeloescht = true and DatumGeloescht <= @LoeschDatum";
                    // The cutoff is bound as a parameter and not written into the SQL text.
                    comm.Parameters.AddWithValue("@LoeschDatum", loeschDatum);
                    int anzahl = comm.ExecuteNonQuery();
                    Trace.Info($"Es wurden {anzahl} Studenten Datensätze gelöscht");
                }
            }

        }

        // Importiert RoutingKassenDav und Krankenkassen und Annahmestellen
        static public void ImportRoutingKasseDav(Stammdaten stammdaten)
        {
            Trace.Info("Aktualisiere Datenbank");
            // Deduplicates by Betriebsnummer within one table. It is cleared before the
            // Krankenkassen loop and again before the Annahmestellen loop, so the first entry for
            // a number wins and later ones are skipped, keeping each insert from hitting the
            // primary key twice.
            HashSet<string> addedSet = new HashSet<string>();

            // Lösche Tabelle RoutingKasseDav und importiere die aktuelle Liste
            using (SQLiteConnection conn = new SQLiteConnection(connectionstring))
            {
                conn.Open();

                // Routings
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    comm.Transaction = transaction;
                    comm.CommandText = "Delete from RoutingKasseDav";
                    _ = comm.ExecuteNonQuery();

                    comm.CommandText = "Insert into RoutingKasseDav (Kasse, Dav, GueltigAb, GueltigBis) values (@kasse, @dav, @gueltigAb, @gueltigBis)";
                    comm.Parameters.Add("@kasse", System.Data.DbType.String);
                    comm.Parameters.Add("@dav", System.Data.DbType.String);
                    comm.Parameters.Add("@gueltigAb", System.Data.DbType.Date);
                    comm.Parameters.Add("@gueltigBis", System.Data.DbType.Date);
                    // The statement is prepared once with typed parameters and then run once per
                    // row with new values.
                    comm.Prepare();

                    // No duplicate check here, unlike the two loops below. Uniqueness of each row
                    // rests on the composite key Kasse, Dav, GueltigAb.
                    foreach (Norbemex.Smv.RoutingKasseDav routing in stammdaten.Routings)
                    {
                        comm.Parameters["@kasse"].Value = routing.Kasse;
                        comm.Parameters["@dav"].Value = routing.Dav;
                        comm.Parameters["@gueltigAb"].Value = routing.ValidFrom;
                        comm.Parameters["@gueltigBis"].Value = routing.ValidUntil;
                        _ = comm.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }

                // Krankenkassen
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    comm.Transaction = transaction;
                    comm.CommandText = "Delete from Krankenkasse";
                    _ = comm.ExecuteNonQuery();

                    comm.CommandText = "Insert into Krankenkasse (Betriebsnummer, Bezeichnung, GueltigAb, NachfolgeBetriebsnummer) values (@kasse, @bez, @gueltigAb, @nachfolger)";
                    comm.Parameters.Add("@kasse", System.Data.DbType.String);
                    comm.Parameters.Add("@bez", System.Data.DbType.String);
                    comm.Parameters.Add("@gueltigAb", System.Data.DbType.String);
                    comm.Parameters.Add("@nachfolger", System.Data.DbType.String);
                    comm.Prepare();

                    // Starts deduplication fresh for Krankenkassen.
                    addedSet.Clear();
                    foreach (Einzugsstelle einzugsstelle in stammdaten.Stammdatendatei.Krankenkassen)
                    {
                        if (!addedSet.Contains(einzugsstelle.BetriebsNummer))
                        {
                            addedSet.Add(einzugsstelle.BetriebsNummer);
                            comm.Parameters["@kasse"].Value = einzugsstelle.BetriebsNummer;
                            comm.Parameters["@bez"].Value = einzugsstelle.Adressdaten.Kurzbezeichnung;
                            // GueltigAb is written only when GueltigAbSpecified is set, formatted
                            // with Constant.DATUM. Otherwise the column gets NULL.
                            comm.Parameters["@gueltigAb"].Value = einzugsstelle.GueltigAbSpecified ? einzugsstelle.GueltigAb.ToString(Constant.DATUM) : System.DBNull.Value;
                            comm.Parameters["@nachfolger"].Value = einzugsstelle.NachfolgeBetriebsNummer;
                            _ = comm.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }

                // Annahmestellen
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    comm.Transaction = transaction;
                    comm.CommandText = "Delete from Annahmestelle";
                    _ = comm.ExecuteNonQuery();

                    comm.CommandText = "Insert into Annahmestelle (Betriebsnummer, Bezeichnung) values (@dav, @bez)";
                    comm.Parameters.Add("@dav", System.Data.DbType.String);
                    comm.Parameters.Add("@bez", System.Data.DbType.String);
                    comm.Prepare();

                    // Starts deduplication fresh for Annahmestellen, so numbers seen among
                    // Krankenkassen do not block them.
                    addedSet.Clear();
                    foreach (Datenannahmestelle datenannahmestelle in stammdaten.Stammdatendatei.Datenannahmestellen)
                    {
                        if (!addedSet.Contains(datenannahmestelle.Betriebsnummer))
                        {
                            addedSet.Add(datenannahmestelle.Betriebsnummer);
                            comm.Parameters["@dav"].Value = datenannahmestelle.Betriebsnummer;
                            comm.Parameters["@bez"].Value = datenannahmestelle.DavBezeichnung;
                            _ = comm.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }

            }

        }

        static public void SetzeImportStatus()
        {
            Trace.Info("Setze Importstatus");
            // Each statement has no where clause and so sets every row of its table. The enum is
            // written into the SQL as its integer value, so no parameters are needed.
            string[] sql = new string[] {
                $"update MeldungHochschule set Status = {(int)eStatus.Import}",
                $"update MeldungKrankenkasse set Status = {(int)eStatus.Import}",
                $"update Student set Status = {(int)eStatus.Import}"
            };
            using (SQLiteConnection conn = new SQLiteConnection(connectionstring))
            {
                conn.Open();
                // No transaction is opened, so each update commits on its own; a failure in a
                // later statement leaves the earlier tables already changed.
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    foreach (string s in sql)
                    {
                        comm.CommandText = s;
                        _ = comm.ExecuteNonQuery();
                    }
                }
            }
        }

        static public void Reset()
        {
            Trace.Info("Setze Datenbank zurück");
            // Rows that refer to others are deleted first: messages before shipments and students,
            // shipments before processing results. Krankenkasse, Annahmestelle and RoutingKasseDav
            // are not in the list, so imported master data survives a reset.
            string[] sql = new string[] {
                "delete from MeldungHochschule",
                "delete from MeldungKrankenkasse",
                "delete from SendungHochschule",
                "delete from SendungKrankenkasse",
                "delete from Verarbeitungsergebnis",
                "delete from Student",
                "delete from Routing",
                "delete from Transfer"
            };
            using (SQLiteConnection conn = new SQLiteConnection(connectionstring))
            {
                conn.Open();
                using (SQLiteCommand comm = conn.CreateCommand())
                {
                    foreach (string s in sql)
                    {
                        comm.CommandText = s;
                        _ = comm.ExecuteNonQuery();
                    }
                }
            }
        }

        public string NextTransfernummer(string verfahren)
        {
            // Queries the database through the DbSet, so a Transfer only added to this context and
            // not yet saved is not found here.
            Transfer transfer = Transfers.FirstOrDefault(x => x.Verfahren.Equals(verfahren));
            if (transfer == null)
            {
                // A new counter row starts from the Transfer defaults and is incremented once
                // before being added, so the first number comes from that first Increment call.
                transfer = new Transfer();
                transfer.Verfahren = verfahren;
                string nummer = transfer.Increment();
                Transfers.Add(transfer);
                return nummer;
            }
            else
            {
                string nummer = transfer.Increment();
                // Marks the changed counter for update. It is written only when the caller calls
                // SaveChanges on this context.
                Transfers.Update(transfer);
                return nummer;
            }
        }

        /// <summary>
        /// Sets the counter to a given value instead of incrementing it, creating the row when
        /// Verfahren has none yet. It is saved only by a later SaveChanges.
        /// </summary>
        public void UpdateTransfernummer(string verfahren, long neueNr)
        {
            Transfer transfer = Transfers.FirstOrDefault(x => x.Verfahren.Equals(verfahren));
            if (transfer == null)
            {
                transfer = new Transfer();
                transfer.Verfahren = verfahren;
                transfer.Nummer = neueNr;
                Transfers.Add(transfer);
            }
            else
            {
                transfer.Nummer = neueNr;
                Transfers.Update(transfer);
            }
        }

        public int NextDateifolgenummer(string verfahren, string dav)
        {
            // Matches on both key parts, so each Dav has its own sequence within one Verfahren.
            Routing routing = Routings.FirstOrDefault(x => x.Verfahren.Equals(verfahren) && x.Dav.Equals(dav));
            if (routing == null)
            {
                // Same pattern as NextTransfernummer: a missing pair gets a new Routing,
                // incremented once, and only tracked until the context is saved.
                routing = new Routing();
                routing.Verfahren = verfahren;
                routing.Dav = dav;
                int nummer = routing.Increment();
                Routings.Add(routing);
                return nummer;
            }
            else
            {
                int nummer = routing.Increment();
                Routings.Update(routing);
                return nummer;
            }
        }

        /// <summary>
        /// Sets the file sequence number for the pair directly and creates the Routing if it is
        /// missing. Nothing is stored until SaveChanges.
        /// </summary>
        public void UpdateDateifolgenummer(string verfahren, string dav, int neueNr)
        {
            Routing routing = Routings.FirstOrDefault(x => x.Verfahren.Equals(verfahren) && x.Dav.Equals(dav));
            if (routing == null)
            {
                routing = new Routing();
                routing.Verfahren = verfahren;
                routing.Dav = dav;
                routing.Dateifolgenummer = neueNr;
                Routings.Add(routing);
            }
            else
            {
                routing.Dateifolgenummer = neueNr;
                Routings.Update(routing);
            }
        }
    }
}
