-- Stand-in for the practice system's PostgreSQL database (schema aps): just the tables and
-- columns that LocalPatients' SQL names, with the types it reads them as. Tests insert their rows.
CREATE SCHEMA aps;

CREATE TABLE aps.person (
    objectid text PRIMARY KEY,
    namensdaten_vorname text,
    namensdaten_nachname text,
    namensdaten_anrede text,
    namensdaten_titel text,
    geburtsdaten_datum_normalizeddate date,
    geburtsdaten_name text,
    anschrift_strasse text,
    anschrift_hausnummer text,
    anschrift_plz text,
    anschrift_ort text,
    anschrift_land_kennzeichen text,
    geschlecht integer
);

CREATE TABLE aps.arzt (
    objectid text PRIMARY KEY,
    namensdaten_titel text,
    namensdaten_vorname text,
    namensdaten_nachname text
);

CREATE TABLE aps.patient (
    objectid text PRIMARY KEY,
    namensdaten_vorname text,
    namensdaten_nachname text,
    namensdaten_anrede text,
    namensdaten_titel text,
    geburtsdaten_datum_normalizeddate date,
    geburtsdaten_name text,
    anschrift_strasse text,
    anschrift_hausnummer text,
    anschrift_plz text,
    anschrift_ort text,
    anschrift_land_kennzeichen text,
    geschlecht integer,
    hausarzt_objectid text,
    benachrichtigungerlaubt boolean,
    revision integer,
    modificationtimestamp timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE aps.telefonnummer (
    objectid text PRIMARY KEY,
    nummer text,
    typ integer
);

CREATE TABLE aps.patient_telefonnummer (
    patient_objectid text,
    telefonnummern_objectid text,
    telefonnummern_order integer
);

CREATE TABLE aps.emailadresse (
    objectid text PRIMARY KEY,
    emailadresse text,
    kategorie text
);

CREATE TABLE aps.patient_emailadresse (
    patient_objectid text,
    emailadressen_objectid text,
    emailadressen_order integer
);

CREATE TABLE aps.patientenaufrufhistorie (
    objectid text PRIMARY KEY,
    patientobjectid text,
    aufrufzeitpunkt timestamptz NOT NULL
);
