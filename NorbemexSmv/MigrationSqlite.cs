using System;
using System.Data.SQLite;

namespace Norbemex.Smv
{
    public class MigrationSqlite
    {
        /// <summary>
        /// Highest version for which Migrieren has a step; a database whose user_version is at or
        /// above it is left unchanged.
        /// </summary>
        private const long AKTUELLE_VERSION = 8; // Wenn Migration händisch: an dieser Stelle entsprechend erhöhen

        /// <summary>
        /// Returns (migration needed, stored version, target version) without writing anything. For
        /// example, user_version 5 gives (true, 5, 8) and user_version 8 gives (false, 8, 8).
        /// </summary>
        public static Tuple<bool, long, long> IstMigrationNoetig(string connectionstring)
        {
            using (var connection = new SQLiteConnection(connectionstring))
            {
                using (var cmd = connection.CreateCommand())
                {
                    connection.Open();
                    var versionAlt = GetVersion(cmd);
                    return new Tuple<bool, long, long>(versionAlt < AKTUELLE_VERSION, versionAlt, AKTUELLE_VERSION);
                }
            }
        }

        /// <summary>
        /// Legt in einer Datenbank ohne Tabellen das Schema vor Migration 1 an (eSMV.sql neben dem
        /// Programm), so dass Migrieren sie auf die aktuelle Version bringt.
        /// </summary>
        public static void ErstelleDatenbank(string connectionstring)
        {
            using (var connection = new SQLiteConnection(connectionstring))
            {
                using (var cmd = connection.CreateCommand())
                {
                    connection.Open();
                    cmd.CommandText = "select count(*) from sqlite_master";
                    // Any row in sqlite_master (a table, index, view or trigger) means a schema
                    // already exists, so the script is skipped and existing data is not touched.
                    if ((long)cmd.ExecuteScalar() > 0) return;

                    // The whole script file is passed as a single command text; a missing file
                    // makes ReadAllText throw before any SQL runs.
                    Execute(cmd, System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "eSMV.sql")));
                }
            }
        }

        public static void Migrieren(string connectionstring)
        {
            using (var connection = new SQLiteConnection(connectionstring))
            {
                using (var cmd = connection.CreateCommand())
                {
                    connection.Open();
                    var versionAlt = GetVersion(cmd);

                    // A database that is already current or newer returns before a transaction is
                    // opened, so repeated calls change nothing.
                    if (versionAlt >= AKTUELLE_VERSION) return;

                    // If any statement throws, the transaction is disposed without Commit and
                    // rolls back, so neither the schema changes nor the new user_version are kept.
                    using (var transaction = connection.BeginTransaction())
                    {
                        var versionNeu = versionAlt + 1;

                        // Jumps to the first step not yet applied, and the goto chain then runs
                        // every later step in order; for example, stored version 5 runs cases 6, 7
                        // and 8. A stored version below 0 matches no case, so only the version
                        // gets written. A new step needs its own case, and case 8's break must
                        // then become a goto to it.
                        switch (versionNeu)
                        {
                            case 1:
                                Execute(cmd, "ALTER TABLE Student ADD COLUMN Notiz TEXT;");
                                Execute(cmd, "ALTER TABLE Student ADD COLUMN Kategorie INTEGER;");
                                Execute(cmd, "CREATE TABLE \"Annahmestelle\" (\"Betriebsnummer\" TEXT, \"Bezeichnung\" TEXT, PRIMARY KEY(\"Betriebsnummer\") )");
                                goto case 2;
                            case 2:
                                // Creates a Student for each distinct person in
                                // MeldungKrankenkasse that has no Student with the same first
                                // name, last name and birth date. The Id is 32 lowercase hex
                                // characters built from 16 random bytes.
                                Execute(cmd, @"insert into Student (Id, Nachname, Vorname, Vorsatzwort, Namenszusatz, Geschlecht, Geburtsdatum, Krankenkasse, KVNR, Strasse, Hausnummer, Adresszusatz, Plz, Wohnort, IstVersichert, IstGeloescht, Status) select lower(hex(randomblob(16))) as GUID, * FROM ( Select distinct a.Nachname, a.Vorname, a.Vorsatzwort, a.Namenszusatz, a.Geschlecht, a.Geburtsdatum, a.Krankenkasse, a.KVNR, a.Strasse, a.Hausnummer, a.Adresszusatz, a.Plz, a.Wohnort, 0 as IstVersichert, 0 as IstGeloescht, 8 as Status  from MeldungKrankenkasse a left join Student b on a.Vorname = b.Vorname and a.Nachname = b.Nachname and a.Geburtsdatum = b.Geburtsdatum where b.Id is null);");
                                // Points each Student still lacking LetzteMeldungId at the report
                                // with the latest Zeitpunkt for the same name and birth date.
                                Execute(cmd, @"update Student set LetzteMeldungId = (select Id from MeldungKrankenkasse a where a.Vorname = Student.Vorname and a.Nachname = Student.Nachname and a.Geburtsdatum = Student.Geburtsdatum and Zeitpunkt = (select max(Zeitpunkt) from MeldungKrankenkasse c where c.Vorname = a.Vorname and c.Nachname = a.Nachname and c.Geburtsdatum = a.Geburtsdatum)) where Student.LetzteMeldungId is null;");
                                // Links reports without a KVNR to the Student with the same name
                                // and birth date.
                                Execute(cmd, @"update MeldungKrankenkasse set StudentId = (select Id from Student a where a.Vorname = MeldungKrankenkasse.Vorname and a.Nachname = MeldungKrankenkasse.Nachname and a.Geburtsdatum = MeldungKrankenkasse.Geburtsdatum) where MeldungKrankenkasse.KVNR is null;");
                                goto case 3;
                            case 3:
                                // For students who share name and birth date with another student,
                                // reassigns the matching reports to one of those Ids. This leaves
                                // the other duplicates without reports, so the delete below can
                                // remove them.
                                Execute(cmd, @"update MeldungKrankenkasse set StudentId = a.Id from (select Id, Nachname, Vorname, Geburtsdatum from Student a where exists (select Id from Student c where c.Id <> a.Id and c.Nachname = a.Nachname and c.Vorname = a.Vorname and c.Geburtsdatum = a.Geburtsdatum)) as a where MeldungKrankenkasse.Nachname = a.Nachname and MeldungKrankenkasse.Vorname = a.Vorname and MeldungKrankenkasse.Geburtsdatum = a.Geburtsdatum");
                                Execute(cmd, @"update MeldungHochschule set StudentId = a.Id from (select Id, Nachname, Vorname, Geburtsdatum from Student a where exists (select Id from Student c where c.Id <> a.Id and c.Nachname = a.Nachname and c.Vorname = a.Vorname and c.Geburtsdatum = a.Geburtsdatum)) as a where MeldungHochschule.Nachname = a.Nachname and MeldungHochschule.Vorname = a.Vorname and MeldungHochschule.Geburtsdatum = a.Geburtsdatum");
                                // Recomputes the latest report by StudentId for duplicated
                                // students that have a KVNR, since the reports were just
                                // reassigned.
                                Execute(cmd, @"update Student set LetzteMeldungId = (select Id from MeldungKrankenkasse a where a.StudentId = Student.Id and Zeitpunkt = (select max(Zeitpunkt) from MeldungKrankenkasse c where c.StudentId = Student.Id)) where Student.KVNR is not NULL AND exists (select Id from Student c where c.Id <> Student.Id and c.Nachname = Student.Nachname and c.Vorname = Student.Vorname and c.Geburtsdatum = Student.Geburtsdatum)");
                                // Removes a duplicate only if it has no KVNR, a twin with a KVNR
                                // exists, and no report of either kind still refers to it.
                                Execute(cmd, @"delete from Student where KVNR is NULL and exists (select Id from Student c where c.KVNR is not NULL and c.Id <> Student.Id and c.Nachname = Student.Nachname and c.Vorname = Student.Vorname and c.Geburtsdatum = Student.Geburtsdatum) and not EXISTS (select Id from MeldungKrankenkasse d where d.StudentId = Student.Id) and not EXISTS (select Id from MeldungHochschule e where e.StudentId = Student.Id)");
                                goto case 4;
                            case 4:
                                // Marks a Student as insured when its newest report with
                                // Meldegrund '10' has MeldegrundWert '1', provided that report is
                                // neither a cancellation nor cancelled by another row. Without
                                // such a report the comparison fails and the flag stays unchanged.
                                Execute(cmd, @"update Student set IstVersichert = 1 where '1' = (select MeldegrundWert from MeldungKrankenkasse a where a.StudentId = Student.Id and Meldegrund = '10' and IstStorno = 0 and not exists (select Id from MeldungKrankenkasse where StornoDatensatzId = a.Id) order by Zeitpunkt DESC LIMIT 1)");
                                goto case 5;
                            case 5:
                                Execute(cmd, "ALTER TABLE MeldungKrankenkasse ADD COLUMN DatumGelesen TEXT");
                                Execute(cmd, "ALTER TABLE MeldungKrankenkasse ADD COLUMN IstStorniert INTEGER");

                                // The new column starts as NULL, so every row is set to 0 first,
                                // before the cancelled ones are marked.
                                Execute(cmd, "update MeldungKrankenkasse set IstStorniert = 0");
                                Execute(cmd, "update MeldungHochschule set IstStorniert = 0");

                                // Marks a report as cancelled when another row refers to it;
                                // SQLite stores true as 1.
                                Execute(cmd, "update MeldungKrankenkasse set IstStorniert = true where exists(select StornierteMeldungId from MeldungKrankenkasse a where a.StornierteMeldungId = MeldungKrankenkasse.Id)");
                                Execute(cmd, "update MeldungHochschule set IstStorniert = true where exists(select StornoDatensatzId from MeldungHochschule a where a.StornoDatensatzId = MeldungHochschule.DatensatzId)");
                                goto case 6;
                            case 6:
                                // Every existing report counts as read at migration time, stored
                                // in local time as 'YYYY-MM-DD HH:MM:SS'.
                                Execute(cmd, "update MeldungKrankenkasse set DatumGelesen = datetime('now', 'localtime')");
                                goto case 7;
                            case 7:
                                // Existing rows get NULL in the added columns.
                                Execute(cmd, "ALTER TABLE SendungHochschule ADD COLUMN VerfahrensMerkmal TEXT");
                                Execute(cmd, "ALTER TABLE SendungKrankenkasse ADD COLUMN VerfahrensMerkmal TEXT");
                                Execute(cmd, "ALTER TABLE MeldungHochschule ADD COLUMN AbsendernummerDienstleister TEXT");
                                Execute(cmd, "ALTER TABLE MeldungKrankenkasse ADD COLUMN AbsendernummerDienstleister TEXT");
                                Execute(cmd, "ALTER TABLE Verarbeitungsergebnis ADD COLUMN Version TEXT");
                                goto case 8;
                            case 8:
                                Execute(cmd, "ALTER TABLE Krankenkasse ADD COLUMN GueltigAb TEXT");
                                Execute(cmd, "ALTER TABLE Krankenkasse ADD COLUMN NachfolgeBetriebsnummer TEXT");
                                break;
                        }

                        // Writes the target version rather than versionNeu, because the
                        // fall-through has already run every step up to it.
                        SetVersion(cmd, AKTUELLE_VERSION);

                        transaction.Commit();
                    }
                }
            }

        }

        private static void Execute(SQLiteCommand cmd, string sql)
        {
            // Overwrites the shared command's text, so each call replaces the previous statement.
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        private static long GetVersion(SQLiteCommand cmd)
        {
            // user_version is an integer in the database header and is 0 for a new database; the
            // driver returns it boxed as a long, which the cast unboxes.
            cmd.CommandText = "pragma user_version";
            return (long) cmd.ExecuteScalar();
        }

        private static void SetVersion(SQLiteCommand cmd, long version)
        {
            cmd.CommandText = $"pragma user_version = {version}";
            cmd.ExecuteNonQuery();
        }
    }

}
