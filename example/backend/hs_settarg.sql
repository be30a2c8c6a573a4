-- hs_settarg: settlement arguments, deployed business systems and yesterday's settlement tables.
create table settarg (init_date integer, system_type text, execute_date integer, settsys_mode text);
insert into settarg values (20261214, '0', 20261214, '0');

create table settbusindeploy (busin_flow text, businsys_name text, version_no text);
insert into settbusindeploy values ('0', '核心系统', 'V2026.12'), ('1', '账务系统', 'V2026.10'), ('5', '证券系统', 'V2026.11');

create table settsecuclear (fund_account text, stock_code text, clear_amount integer, init_date integer);
insert into settsecuclear values ('90000001', '600000', 100, 20261213), ('90000002', '600036', 300, 20261213);

create table settfundjour (fund_account text, occur_balance real, init_date integer);
insert into settfundjour values ('10000018', 50.0, 20261213);
