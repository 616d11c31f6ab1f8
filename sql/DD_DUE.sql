-- DD_DUE: the tables the reminder reads and the SMS service writes. Runs on SQL Server and on the
-- stand-in in stubs/SqlServer alike.
CREATE TABLE PIZ_tabPrenotazioni (
    idPrenotazione int NOT NULL PRIMARY KEY,
    idPrenotazioneMaster int NULL,
    nominativo nvarchar(100) NULL,
    numeroCoperti int NOT NULL,
    notePrenotazione nvarchar(500) NULL,
    confermata bit NULL,
    dataPrenotazione datetime NOT NULL,
    NumeroCellulare nvarchar(30) NULL,
    EMail nvarchar(100) NULL,
    LinguaPrenotazione nvarchar(2) NULL
);

CREATE TABLE tabTestateMessaggi (
    idMessaggio int NOT NULL PRIMARY KEY,
    NPag int NOT NULL,
    tipoDocumento int NOT NULL,
    Priorita nvarchar(10) NOT NULL,
    DataCreaz datetime NOT NULL,
    OraCreaz datetime NOT NULL,
    NumeroCellulare nvarchar(30) NULL
);

CREATE TABLE tabDettaglioMessaggi (
    idMessaggio int NOT NULL PRIMARY KEY,
    TestoMessaggio nvarchar(1000) NULL
);
