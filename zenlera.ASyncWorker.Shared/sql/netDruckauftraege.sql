-- Druckwarteschlange (netDruckauftraege) und Etiketten mit ihrer Datenquelle (netEtikett)
CREATE TABLE netDruckauftraege (
  Auftragsnummer int IDENTITY(1,1) NOT NULL PRIMARY KEY,
  Addin varchar(100) NOT NULL,
  Kategorie varchar(100) NULL,
  EtikettName varchar(255) NULL,
  Mandant smallint NOT NULL,
  Dataset varbinary(max) NULL,
  ParameterValues nvarchar(max) NULL,
  MarkerValues nvarchar(max) NULL,
  Anzahl smallint NULL,
  AngelegtAm datetime NULL,
  AngelegtVon varchar(100) NULL,
  GestartetAm datetime NULL,
  Fehlertext nvarchar(max) NULL,
  EMailInfo nvarchar(max) NULL,
  Drucker varchar(255) NULL
);

CREATE TABLE netEtikett (
  AddIn varchar(100) NOT NULL,
  Kategorie varchar(100) NOT NULL,
  EtikettName varchar(255) NOT NULL,
  Mandant smallint NOT NULL,
  Datenquelle nvarchar(max) NULL,
  Etikett varbinary(max) NULL,
  Drucker varbinary(max) NULL,
  ProjektTyp int NULL,
  PRIMARY KEY (AddIn, Kategorie, EtikettName, Mandant)
);
