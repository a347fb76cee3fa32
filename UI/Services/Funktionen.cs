/*
 * Static helpers for the client: a certificate expiry warning, directory cleanup, emptiness check
 * and copy, opening a mail draft or a file through the shell, and reading a certificate's validity
 * from ini files. ZertifikatAblaufNachricht relies on PruefeAblaufdatumInnerhalbZeitraum to parse
 * Settings.Dakota.GueltigBis, and ErmittleZertifikatGueltigkeit relies on LeseBis for each ini
 * lookup.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace UI.Services
{
	class Funktionen
	{
		public static void ZertifikatAblaufNachricht(int monate = 3)
		{
			// A setting that does not parse shows no warning, while a date already in the past
			// still triggers it.
			if (PruefeAblaufdatumInnerhalbZeitraum(Settings.Dakota.GueltigBis,monate))
			{
				MessageBox.Show($"Ihr Zertifikat für das elektronische Studentenmeldeverfahren läuft am {Settings.Dakota.GueltigBis} ab.\r\n\r\n" +
								"Bitte stellen Sie rechtzeitig einen Folgeantrag über dakota.ag, um eine unterbrechungsfreie Nutzung sicherzustellen.\r\n" +
								"Wir empfehlen, den Folgeantrag spätestens 3 Wochen vor Ablauf des Zertifikats zu stellen.", "Zertifikat läuft demnächst ab", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		internal static void BereinigeVerzeichnis(string dir, bool recursive = true)
		{
			if (dir == null || !Directory.Exists(dir))
			{
				return;
			}

			// Only top-level files are deleted here and the directory itself is kept; a failing
			// delete surfaces as an AggregateException, and other files may already be gone by
			// then.
			Directory.GetFiles(dir).AsParallel().ForAll(x =>
			{
				File.Delete(x);
			});

			if (recursive)
			{
				Directory.GetDirectories(dir).AsParallel().ForAll(x =>
				{
					Directory.Delete(x, true);
				});
			}
		}
		internal static bool IstVerzeichnisLeer(string dir)
		{
			if (dir == null || !Directory.Exists(dir))
			{
				return true;
			}
			// An entry at any depth counts, so a folder holding just an empty subfolder is not
			// empty.
			return !Directory.EnumerateFileSystemEntries(dir, "*.*", SearchOption.AllDirectories).Any(); //https://docs.microsoft.com/de-de/dotnet/api/system.io.directory.enumeratefilesystementries?view=net-5.0
		}

		internal static void KopiereVerzeichnis(string sourceDirName, string destDirName)
		{
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			if (!dir.Exists)
			{
				throw new DirectoryNotFoundException("Das Verzeichnis konnte nicht gefunden werden: " + sourceDirName);
			}

			// The subdirectories are read before the destination exists, so a destination inside
			// the source is not copied into itself.
			DirectoryInfo[] dirs = dir.GetDirectories();
			Directory.CreateDirectory(destDirName);

			foreach (FileInfo file in dir.GetFiles())
			{
				string tempPath = Path.Combine(destDirName, file.Name);
				// Overwrite is off, so an existing target file throws an IOException.
				file.CopyTo(tempPath, false);
			}

			foreach (DirectoryInfo subdir in dirs)
			{
				string tempPath = Path.Combine(destDirName, subdir.Name);
				KopiereVerzeichnis(subdir.FullName, tempPath);
			}
		}

		internal static void SendMail()
		{
			string subjekt = $"{Info.ProgrammName} - {Konstanten.MAIL_BETREFF} ({Settings.ProgrammSettings.Hochschulnummer})";
			var psi = new ProcessStartInfo("mailto:support@hersteller.example?subject=" + Uri.EscapeDataString(subjekt))
			{
				UseShellExecute = true
			};
			Process.Start(psi);
		}

		internal static void StarteDatei(string datei)
		{
			if(datei == null)
			{
				return;
			}

			var psi = new ProcessStartInfo(datei)
			{
				UseShellExecute = true
			};
			Process.Start(psi);
		}

		internal static string ErmittleZertifikatGueltigkeit(string dakotaSystem)
		{
			string result = string.Empty;

			if (Path.Exists(dakotaSystem))
			{
				string zertdatei = Path.Combine(dakotaSystem, "Zertifikat.ini");

				if (File.Exists(zertdatei))
				{
					// SELECTED names the subdirectory whose Zert.ini holds VALIDUNTIL; if any step
					// is missing, the result stays empty.
					var teilverzeichnis = LeseBis(zertdatei, "SELECTED=");
					var verzeichnisgesamt = Path.Combine(dakotaSystem, teilverzeichnis);

					if (Path.Exists(verzeichnisgesamt))
					{
						var zertinidatei = Path.Combine(verzeichnisgesamt, "Zert.ini");
						if (File.Exists(zertinidatei))
						{
							result = LeseBis(zertinidatei, "VALIDUNTIL=");
						}
					}
				}
			}
			return result;
		}

		private static string LeseBis(string textfile, string searchExpression)
		{
			foreach (var line in File.ReadLines(textfile))
			{
				if (line.StartsWith(searchExpression))
				{
					// A line SELECTED=Zert01 yields Zert01; the match is case-sensitive and
					// reading stops at the first hit.
					return line.Substring(searchExpression.Length);
				}
			}
			return string.Empty;
		}

		internal static bool PruefeAblaufdatumInnerhalbZeitraum(string wert, int monate = 3)
		{
			DateTime tempDate;
			if (DateTime.TryParse(wert.ToString(), out tempDate))
			{
				// With monate 3, a date two months ahead gives true and one four months ahead
				// gives false; wert must not be null because ToString is called on it.
				var zertifikatGueltigkeit = DateTime.Now.AddMonths(monate);
				if (tempDate <= zertifikatGueltigkeit)
				{
					return true;
				}
			}
			return false;
		}
	}
}
