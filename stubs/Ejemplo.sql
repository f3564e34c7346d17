INSERT INTO sucursal (codsucursal, ID_VISUALIZA) VALUES (1, 'A1B2C3D4E5F60718293A4B5C6D7E8F90');

INSERT INTO clientes (codempresa, codcliente, codsucursal, codvisualiza, FECHAINGRESO, NOMBRE, APELLIDO, FECHANACIMIENTO, sexo, numcliente, DIRECCION, TELEFONO, VISUALIZA)
VALUES (1, 1, 1, 1001, '2026-12-01 09:30:00', 'Ana', 'Lopez', '1990-04-15 00:00:00', 'FEMENINO', ' 2456789010101 ', '5a calle 3-20 zona 1 ', '55512345', 0);

INSERT INTO clientes (codempresa, codcliente, codsucursal, codvisualiza, FECHAINGRESO, NOMBRE, APELLIDO, FECHANACIMIENTO, sexo, numcliente, DIRECCION, TELEFONO, VISUALIZA)
VALUES (1, 2, 1, 1002, '2026-12-02 11:00:00', '', 'Perez', '1985-09-30 00:00:00', 'MASCULINO', '1987654320101', '10a avenida 4-50', '55598765', 0);
