-- Stand-in for the Oracle server: the data base xe on PostgreSQL.
SELECT 'CREATE ROLE scott LOGIN PASSWORD ''tiger''' WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'scott')\gexec
SELECT 'CREATE DATABASE xe OWNER scott' WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'xe')\gexec
ALTER DATABASE xe SET search_path = public, pg_catalog;
\c xe
SET ROLE scott;
CREATE OR REPLACE VIEW dual AS SELECT 'X' AS dummy;
CREATE OR REPLACE FUNCTION to_date(text, text) RETURNS timestamp AS 'SELECT to_timestamp($1, $2)' LANGUAGE sql;
CREATE OR REPLACE FUNCTION empty_blob() RETURNS bytea AS 'SELECT bytea ''''' LANGUAGE sql;
CREATE OR REPLACE FUNCTION empty_clob() RETURNS text AS 'SELECT text ''''' LANGUAGE sql;
CREATE SCHEMA IF NOT EXISTS "vallevan#sys";
CREATE TABLE IF NOT EXISTS "vallevan#sys".sequences (name text PRIMARY KEY, value bigint);
CREATE OR REPLACE FUNCTION "vallevan#sys".GetNextSequenceValue(text) RETURNS bigint AS 'INSERT INTO "vallevan#sys".sequences
  VALUES ($1, 1) ON CONFLICT (name) DO UPDATE SET value = sequences.value + 1 RETURNING value' LANGUAGE sql;
CREATE TABLE IF NOT EXISTS DB_Info (Code text, Value_Binary bytea);
CREATE TABLE IF NOT EXISTS customer (ID bigint PRIMARY KEY, Name text, Visits int, Balance numeric, Active smallint,
  Born timestamp, Talk bigint, Photo bytea, Notes text, Kind int, Referrer_ID bigint,
  Parent_ID bigint CONSTRAINT fk_customer_parent REFERENCES customer);
