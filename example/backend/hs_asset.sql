-- hs_asset: the clients' fund and bank accounts.
create table fundaccount (fund_account text, client_id text, branch_no integer);
insert into fundaccount values ('90000001', 'C001', 8), ('90000002', 'C002', 8), ('10000018', 'C018', 18);

create table bankaccount (client_id text, bank_no text, bank_account text, client_account text);
insert into bankaccount values ('C001', '01', '6222000100', '90000001'), ('C018', '02', '6222001800', '10000018');
