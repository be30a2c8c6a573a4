-- hs_user: system nodes and deployments, system arguments and configuration, branches, the company,
-- branch accounts and business flags.
create table sysnode (sysnode_id integer, sysnode_name text, node_type integer, sysnode_version text);
insert into sysnode values (1, '总部节点', 0, '0'), (2, '上海交易节点', 1, '0'), (3, '深圳交易节点', 1, '0'), (4, '旧柜台节点', 1, '10'), (5, '备用节点', 1, '0');

create table sysdeploy (subsys_id integer, subsys_name text, subsys_status text);
insert into sysdeploy values (1, '用户系统', '1'), (2, '账户系统', '1'), (3, '证券系统', '1'), (6, '信用系统', '1'), (8, '资金系统', '1'), (71, '定向业务子系统', '1');

create table sysnodedeploy (sysnode_id integer, subsys_id integer);
insert into sysnodedeploy values (1, 1), (1, 2), (1, 71), (2, 3), (2, 8), (3, 3), (3, 6), (4, 3);

create table sysarg (branch_no integer, branch_name text, init_date integer, sys_status text, system_name text, counter_type text);
insert into sysarg values (8, '总部营业部', 20261214, '1', '清算平台', '1');

create table sysconfig (config_no integer, branch_no integer, config_name text, data_type text, int_config integer, char_config text, str_config text);
insert into sysconfig values
  (1001, 8, '清算线程数', 'I', 4, ' ', ' '),
  (1001, 18, '清算线程数', 'I', 2, ' ', ' '),
  (1002, 8, '是否启用保留账户', 'C', 0, '1', ' '),
  (1003, 8, '清算文件目录', 'S', 0, ' ', '/data/sett');

create table allbranch (branch_no integer, branch_name text, up_branch_no integer, sysnode_id integer, branch_type text, company_no integer, local_no text, csrc_code text, cmcc_id text, exch_id text);
insert into allbranch values (8, '总部营业部', 0, 2, '1', 1, 'R08', 'CS0008', 'CM08', 'EX08'), (18, '深圳营业部', 8, 3, '4', 1, 'R18', 'CS0018', 'CM18', 'EX18');

create table company (company_no integer, company_name text, companyfull_name text, company_flag_str text, company_code text, open_seat text, agency_no text,
  sipf_company_no text, sipf_clear_person text, shdc_cbpfirm_id text, shdc_crdtfirm_id text, sha_blockreport_seat text, shb_blockreport_seat text,
  shopt_broker_code text, szdc_main_seat text, szdc_crdtabstact_seat text, szdc_selfmain_seat text, szdc_crdtmain_seat text, szdc_crdtfine_seat text,
  szdc_crdtfile_seat text, szdc_firm_id text, reserve_account_sz text, sz_transreport_seat text, reserve_account_szqrp text, sz_arp_seat text,
  stb_selfmain_seat text, stb_main_seat text, stb_deputy_secuid text);
insert into company (company_no, company_name, companyfull_name, company_code, open_seat, agency_no)
  values (1, '示例证券', '示例证券股份有限公司', 'C01', '28010', 'A0001');

create table branchaccount (branch_no integer, branch_acct_type text, fund_account text);
insert into branchaccount values (8, '0', '80000001'), (8, '1', '80000002'), (18, '0', '80000018');

create table businflag (business_flag integer, business_name text, business_subject text, business_kind text, business_group text, borrow_lend text,
  business_group_user text, join_business_flag integer, opp_business_flag integer);
insert into businflag values (4001, '证券买入', '1101', '3', '300001', '0', 'admin', 0, 4002), (4002, '证券卖出', '1101', '3', '300002', '1', 'admin', 0, 4001);
