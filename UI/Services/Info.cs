using System.IO;
using System.Management;
using System.Reflection;

namespace UI.Services
{
	/// <summary>
	/// Helper-Klasse, um Informationen über das Programm und die Systemumgebung abzufragen
	/// </summary>
	internal class Info
	{
		/// <summary>
		/// Liefert die Version des Programms
		/// </summary>
		public static string ProgrammVersion
		{
			get
			{
				try
				{
					var version = Assembly.GetExecutingAssembly().GetName().Version;
					if (version == null)
					{
						return "?";
					}
					return $"{version.Major}.{version.Minor}.{version.Build}";
				}
				catch
				{
					return "?";
				}
			}
		}

		/// <summary>
		/// Liefert die genaue Versionsnummer des installierten Windows (32/64Bit)
		/// </summary>
		public static string WindowsVersion
		{
			get
			{
				try
				{
					// The caption is read through WMI, and any query failure returns "?".
					using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
					using var objekte = searcher.Get();
					var version = objekte
						.OfType<ManagementObject>()
						.Select(x => x.GetPropertyValue("Caption"))
						.FirstOrDefault();

					if (version != null)
					{
						string result = version.ToString() ?? "";
						result = result + " " + (Environment.Is64BitOperatingSystem ? "64" : "32") + "Bit";
						result = result + " [" + Environment.OSVersion.VersionString + ", rev " + Environment.OSVersion.Version.Revision.ToString() + "]";
						return result;
					}

					return "unbekannte oder nicht unterstützte Windows-Version";
				}
				catch
				{
					return "?";
				}
			}
		}

		/// <summary>
		/// Liefert den Namen der Applikation
		/// </summary>
		public static string ProgrammName
		{
			get
			{
				return "eSMV " + ProgrammVersion;
			}
		}

		/// <summary>
		/// Liefert die Größe der Databasedatei
		/// </summary>
		public static string DatenbankGroesse
		{
			get
			{
				try
				{
					var dbFile = new FileInfo(Settings.ProgrammSettings.Datenbank);

					string einheit = "B";
					double wert = dbFile.Length;
					// Units change above 1000 but divide by 1024. For example 1,500,000 bytes
					// become 1464.84 KB, then 1.43 MB. The decimal separator follows the current
					// culture.
					if (wert > 1000)
					{
						wert /= 1024;
						einheit = "KB";
					}
					if (wert > 1000)
					{
						wert /= 1024;
						einheit = "MB";
					}
					if (wert > 1000)
					{
						wert /= 1024;
						einheit = "GB";
					}
					return (wert.ToString("0.##") + " " + einheit);
				}
				catch
				{
					return "?";
				}
			}
		}
	}
}
