-- hs_fund of the Shanghai node: fund balances.
create table fundreal (fund_account text, money_type text, current_balance real);
insert into fundreal values ('90000001', '0', 10000.0), ('90000002', '0', 2500.5);
