-- hs_crdt of the Shenzhen node (node 3).
create table crdtcontract (fund_account text, contract_no text);
insert into crdtcontract values ('10000018', 'R0001');
