-- Tablas propias del plug-in Facturante
CREATE TABLE dbo.ENVIO_PENDIENE_FACTURANTE (
    ID_DOCUMENTO BIGINT NOT NULL PRIMARY KEY,
    XML_GENERADO NVARCHAR(MAX) NULL,
    Estado INT NOT NULL,
    Mensaje NVARCHAR(MAX) NULL
);

CREATE TABLE dbo.Facturante_Contingency_Data (
    POSId BIGINT NOT NULL,
    ID_Sucursal BIGINT NULL,
    DocumentType BIGINT NOT NULL,
    GeneralType BIGINT NOT NULL,
    Prefix NVARCHAR(10) NULL,
    LastNumber BIGINT NOT NULL,
    AuthorizationCode_Current NVARCHAR(20) NULL,
    ValidFrom_Current DATETIME NOT NULL,
    ValidThru_Current DATETIME NOT NULL,
    AuthorizationCode_Next NVARCHAR(20) NULL,
    ValidFrom_Next DATETIME NULL,
    ValidThru_Next DATETIME NULL,
    Fecha_Modificacion DATETIME NULL,
    PRIMARY KEY (POSId, DocumentType, GeneralType)
);
