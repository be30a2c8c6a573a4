-- hs_secu of the Shenzhen node (node 3), a database of its own.
create table stockholder (client_id text, fund_account text, exchange_type text, stock_account text);
insert into stockholder values ('C018', '10000018', '2', '0800000018');
