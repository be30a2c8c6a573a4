-- hs_secu of the Shanghai node: stock holders.
create table stockholder (client_id text, fund_account text, exchange_type text, stock_account text);
insert into stockholder values ('C001', '90000001', '1', 'A000000001'), ('C002', '90000002', '1', 'A000000002');
