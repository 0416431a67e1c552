-- The tables that sign-in and the login screen read. Each row's key is AutoId; a reference column
-- is named like its property and holds the other row's AutoId.
create table Pessoa (AutoId integer primary key, Nome text);
create table Empresa (AutoId integer primary key, Codigo text, Pessoa integer references Pessoa (AutoId));
create table Responsavel (AutoId integer primary key, Codigo text);
create table Sistema (AutoId integer primary key, Codigo text);
create table AcessoSistema (AutoId integer primary key, ResponsavelSistema integer references Responsavel (AutoId), SistemaResponsavel integer references Sistema (AutoId));
create table AcessoResponsavelEmpresa (AutoId integer primary key, ResponsavelEmpresa integer references Responsavel (AutoId), EmpresaResponsavel integer references Empresa (AutoId));
create table ParametroInterno (AutoId integer primary key, NomeParametro text, FiltroEmpresa text, Valor text);
create table parametroglobal (VersaoBase text);
