-- Schema of the back end's tables in database OPMS2, schema dbo, with the seed rows that its jobs need.
-- Plain tables: the foreign keys are those of the entities' TableMisc attributes, not constraints.
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo;

CREATE TABLE tb_rpt_apicolumn (
	uid text PRIMARY KEY,
	api_uid text,
	name text,
	column_type text,
	remark text,
	trans_default text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_dblock (
	uid text,
	program_uid text,
	table_uid text,
	lock_cust_desc text,
	lock_ip text,
	lock_hostname text,
	lock_uid text,
	lock_update_date timestamp(0),
	lock_update_org_uid text,
	lock_update_user_uid text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_manuallog (
	uid text PRIMARY KEY,
	program_uid text,
	message text,
	remark text,
	action_name text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_module (
	uid text PRIMARY KEY,
	name text,
	parent text,
	seq integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_org (
	uid text PRIMARY KEY,
	name text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_param (
	uid text PRIMARY KEY,
	name text,
	paramcatalog text,
	param_value text,
	seq integer,
	status_flag integer,
	system_flag integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_paramcatalog (
	uid text PRIMARY KEY,
	name text,
	status_flag integer,
	system_flag integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_program (
	uid text PRIMARY KEY,
	name text,
	module_uid text,
	seq integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_program2action (
	uid text PRIMARY KEY,
	program_uid text,
	action_name text,
	sequence integer,
	status_flag integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_role (
	uid text PRIMARY KEY,
	name text,
	status_flag integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_session (
	uid text PRIMARY KEY,
	role_name text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_system_setting (
	uid text PRIMARY KEY,
	name text,
	key_value text,
	status_flag integer,
	system_flag integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_translation (
	uid text PRIMARY KEY,
	name text,
	language text,
	trans text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_uploadlog (
	uid text PRIMARY KEY,
	module text,
	name text,
	path text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_user (
	uid text PRIMARY KEY,
	account text,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

CREATE TABLE tb_sys_user2role (
	uid text PRIMARY KEY,
	user_uid text,
	role_uid text,
	status_flag integer,
	create_date timestamp(0),
	create_org_uid text,
	create_user_uid text,
	update_date timestamp(0),
	update_org_uid text,
	update_user_uid text
);

INSERT INTO tb_sys_user (uid, account, create_date, create_org_uid, create_user_uid, update_date, update_org_uid, update_user_uid)
VALUES ('3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8', 'Admin', now(), '001', '3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8', now(), '001', '3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8');

INSERT INTO tb_sys_system_setting (uid, name, key_value, status_flag, system_flag, create_date, create_org_uid, create_user_uid, update_date, update_org_uid, update_user_uid)
VALUES ('UPLOAD_PATH', 'UPLOAD_PATH', 'Uploads', 1, 1, now(), '001', '3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8', now(), '001', '3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8'),
	('TEMP_PATH', 'TEMP_PATH', 'temp', 1, 1, now(), '001', '3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8', now(), '001', '3CE873C2-33AB-41E6-B6FE-4C528DEF5AF8');
