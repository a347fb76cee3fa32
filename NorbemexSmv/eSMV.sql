-- Schema der Datenbank vor Migration 1 (MigrationSqlite bringt sie auf die aktuelle Version).
CREATE TABLE "Krankenkasse" ("Betriebsnummer" TEXT NOT NULL PRIMARY KEY, "Bezeichnung" TEXT);
CREATE TABLE "RoutingKasseDav" ("Kasse" TEXT, "Dav" TEXT, "GueltigAb" TEXT NOT NULL, "GueltigBis" TEXT, PRIMARY KEY ("Kasse", "Dav", "GueltigAb"));
CREATE TABLE "Routing" ("Verfahren" TEXT NOT NULL, "Dav" TEXT NOT NULL, "Dateifolgenummer" INTEGER, PRIMARY KEY ("Verfahren", "Dav"));
CREATE TABLE "Transfer" ("Verfahren" TEXT NOT NULL PRIMARY KEY, "Nummer" INTEGER);
CREATE TABLE "Verarbeitungsergebnis" ("Id" TEXT NOT NULL PRIMARY KEY, "ResponseId" TEXT, "IstFehler" INTEGER NOT NULL, "DateifolgenummerOriginal" INTEGER,
    "Fehlertext" TEXT, "Fehlernummer" TEXT, "SendungKrankenkasseId" TEXT);
CREATE TABLE "SendungHochschule" ("Id" TEXT NOT NULL PRIMARY KEY, "ResponseId" TEXT, "VerarbeitungsergebnisId" TEXT, "VersionHsToKv" TEXT, "Zeitpunkt" TEXT NOT NULL,
    "Verfahren" TEXT, "Version" TEXT, "Transfernummer" TEXT, "Dav" TEXT, "Dateifolgenummer" INTEGER, "Hochschulnummer" TEXT, "VersionSendungHeader" TEXT);
CREATE TABLE "SendungKrankenkasse" ("Id" TEXT NOT NULL PRIMARY KEY, "VersionKvToHs" TEXT, "Zeitpunkt" TEXT NOT NULL,
    "Verfahren" TEXT, "Version" TEXT, "Transfernummer" TEXT, "Dav" TEXT, "Dateifolgenummer" INTEGER, "Hochschulnummer" TEXT, "VersionSendungHeader" TEXT);
CREATE TABLE "Student" ("Id" TEXT NOT NULL PRIMARY KEY, "Nachname" TEXT, "Vorname" TEXT, "Vorsatzwort" TEXT, "Namenszusatz" TEXT, "Geschlecht" TEXT,
    "Geburtsdatum" TEXT, "Krankenkasse" TEXT, "KVNR" TEXT, "Strasse" TEXT, "Hausnummer" TEXT, "Adresszusatz" TEXT, "Plz" TEXT, "Wohnort" TEXT,
    "IstVersichert" INTEGER NOT NULL, "DatumEinschreibung" TEXT, "DatumExmatrikulation" TEXT, "DatumBeginnSemester" TEXT, "DatumEndeSemester" TEXT,
    "DatumErstellung" TEXT, "DatumBearbeitung" TEXT, "LetzteMeldungId" TEXT, "IstGeloescht" INTEGER NOT NULL, "DatumGeloescht" TEXT, "Status" INTEGER NOT NULL);
CREATE TABLE "MeldungHochschule" ("DatensatzId" TEXT NOT NULL PRIMARY KEY, "SendungId" TEXT, "StudentId" TEXT REFERENCES "Student" ("Id") ON DELETE CASCADE,
    "StornoDatensatzId" TEXT, "KorrekturDatensatzId" TEXT, "Hochschulnummer" TEXT, "DatumSemester" TEXT NOT NULL, "DatumTag" TEXT NOT NULL,
    "MeldungKrankenkasseId" TEXT, "IstKorrektur" INTEGER NOT NULL, "Zeitpunkt" TEXT NOT NULL, "IstStorno" INTEGER NOT NULL, "Krankenkasse" TEXT,
    "Status" INTEGER NOT NULL, "Version" TEXT, "Nachname" TEXT, "Vorname" TEXT, "Vorsatzwort" TEXT, "Namenszusatz" TEXT, "Geschlecht" TEXT,
    "Geburtsdatum" TEXT, "Kvnr" TEXT, "Strasse" TEXT, "Hausnummer" TEXT, "Adresszusatz" TEXT, "Plz" TEXT, "Wohnort" TEXT,
    "IstStorniert" INTEGER NOT NULL, "Meldegrund" INTEGER NOT NULL);
CREATE TABLE "MeldungKrankenkasse" ("Id" TEXT NOT NULL PRIMARY KEY, "DatensatzId" TEXT, "SendungId" TEXT, "StudentId" TEXT REFERENCES "Student" ("Id") ON DELETE CASCADE,
    "MeldegrundWert" TEXT, "StornoDatensatzId" TEXT, "Hochschulnummer" TEXT, "DatumBearbeitung" TEXT, "StornierteMeldungId" TEXT,
    "Zeitpunkt" TEXT NOT NULL, "IstStorno" INTEGER NOT NULL, "Krankenkasse" TEXT, "Status" INTEGER NOT NULL, "Version" TEXT,
    "Nachname" TEXT, "Vorname" TEXT, "Vorsatzwort" TEXT, "Namenszusatz" TEXT, "Geschlecht" TEXT, "Geburtsdatum" TEXT, "Kvnr" TEXT,
    "Strasse" TEXT, "Hausnummer" TEXT, "Adresszusatz" TEXT, "Plz" TEXT, "Wohnort" TEXT, "Meldegrund" INTEGER NOT NULL);
