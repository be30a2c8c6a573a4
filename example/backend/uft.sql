-- uft: the in-memory database's tables that the UFTDataToDB sub-flow writes back.
create table settsecuclear (fund_account text, stock_code text, clear_amount integer, init_date integer);
insert into settsecuclear values ('90000001', '600000', 200, 20261214), ('90000002', '600519', 10, 20261214);

create table settfundjour (fund_account text, occur_balance real, init_date integer);
insert into settfundjour values ('90000001', -1200.0, 20261214), ('10000018', 80.0, 20261214), ('90000002', 35.5, 20261214);
