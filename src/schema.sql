-- Esquema do banco dos DAOs (T-SQL): as 16 tabelas que as consultas leem, só com as colunas lidas.
-- Os ids são uniqueidentifier. Um dado_local é um local num tempo; manejo, producao_pecuaria e
-- indice_vulnerabilidade_social têm o id do dado_local, e producao_agricultura tem uma linha por
-- cultura do mesmo dado_local. Do mesmo modo, um dado_estacao é uma estação num mês, e as quatro
-- tabelas do clima têm o seu id. intensificacao_pastagem tem o id do local.
drop table if exists balanco_hidrico, evapotranspiracao_potencial, precipitacao, temperatura, dado_estacao, estacao, tipo_solo,
    indice_vulnerabilidade_social, intensificacao_pastagem, producao_pecuaria, producao_agricultura, cultura_agricola, manejo,
    dado_local, tempo, local;

create table local (
    id uniqueidentifier not null primary key,
    geocodigo_municipio int,
    geocodigo_microrregiao int,
    geocodigo_mesorregiao int,
    geocodigo_estado int,
    nome_municipio varchar(100),
    nome_microrregiao varchar(100),
    nome_mesorregiao varchar(100),
    nome_estado varchar(100),
    nome_uf varchar(2),
    nome_regiao varchar(100),
    area_municipio float
);

-- tipo 'Anual' (ano) ou 'Mensal' (mes e indice_mes, sem ano)
create table tempo (
    id uniqueidentifier not null primary key,
    tipo varchar(10) not null,
    ano int,
    mes varchar(20),
    indice_mes int
);

create table dado_local (
    id uniqueidentifier not null primary key,
    idlocal uniqueidentifier not null references local (id),
    idtempo uniqueidentifier not null references tempo (id)
);

create table manejo (
    id uniqueidentifier not null primary key references dado_local (id),
    area_desmatada float,
    area_floresta float,
    area_antropizada float,
    area_hidrografia float
);

create table cultura_agricola (
    id uniqueidentifier not null primary key,
    nome varchar(100) not null,
    tipo varchar(20) not null
);

create table producao_agricultura (
    id uniqueidentifier not null references dado_local (id),
    idcultura uniqueidentifier not null references cultura_agricola (id),
    producao float,
    valor_monetario float,
    area_destinada_colheita float,
    area_colhida float,
    primary key (id, idcultura)
);

create table producao_pecuaria (
    id uniqueidentifier not null primary key references dado_local (id),
    producao float
);

create table intensificacao_pastagem (
    id uniqueidentifier not null primary key references local (id),
    intensificacao float
);

create table indice_vulnerabilidade_social (
    id uniqueidentifier not null primary key references dado_local (id),
    geral float,
    trabalho_renda float,
    capital_humano float,
    infraestrutura_urbana float
);

create table tipo_solo (
    id uniqueidentifier not null primary key,
    classe varchar(100),
    cad float
);

create table estacao (
    id uniqueidentifier not null primary key,
    nome varchar(100) not null,
    altitude float,
    idlocal uniqueidentifier not null references local (id),
    idtiposolo uniqueidentifier references tipo_solo (id)
);

create table dado_estacao (
    id uniqueidentifier not null primary key,
    idestacao uniqueidentifier not null references estacao (id),
    idtempo uniqueidentifier not null references tempo (id)
);

create table temperatura (
    id uniqueidentifier not null primary key references dado_estacao (id),
    temp float
);

create table precipitacao (
    id uniqueidentifier not null primary key references dado_estacao (id),
    prec float
);

create table evapotranspiracao_potencial (
    id uniqueidentifier not null primary key references dado_estacao (id),
    etp float
);

create table balanco_hidrico (
    id uniqueidentifier not null primary key references dado_estacao (id),
    arm float,
    alt float,
    etr float,
    def float,
    exc float
);
