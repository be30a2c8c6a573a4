-- hs_fund of the Shenzhen node (node 3), reached through the channel to the fund accounts of a node
-- that deploys no fund subsystem.
create table fundreal (fund_account text, money_type text, current_balance real);
insert into fundreal values ('10000018', '0', 800.0);
