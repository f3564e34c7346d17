CREATE TABLE sucursal (
    codsucursal int NOT NULL PRIMARY KEY,
    ID_VISUALIZA varchar(32) NULL
);

CREATE TABLE clientes (
    codempresa int NOT NULL,
    codcliente bigint NOT NULL,
    codsucursal int NULL,
    codvisualiza int NULL,
    FECHAINGRESO datetime NULL,
    NOMBRE varchar(100) NULL,
    APELLIDO varchar(100) NULL,
    FECHANACIMIENTO datetime NULL,
    sexo varchar(10) NULL,
    numcliente varchar(20) NULL,
    DIRECCION varchar(200) NULL,
    TELEFONO varchar(20) NULL,
    VISUALIZA int NOT NULL DEFAULT 0,
    PRIMARY KEY (codempresa, codcliente)
);
