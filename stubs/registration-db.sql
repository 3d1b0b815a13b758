-- Stand-in for the registration database that chemrpslibrary talks to (not part of this code base):
-- the objects that the library's SQL calls in the schemas bcf_auth, bcf_reg_web_facade and
-- bcf_reg_facade, on tables of its own in schema bcf_reg, with the RDKit cartridge (schema rdkit)
-- doing all the chemistry. Run by setup-db.sh as postgres, with psql variable db (the database name).
set client_min_messages = warning;
drop database if exists :"db" with (force);
drop role if exists bcf_authenticator;
drop role if exists "example$viewer";
drop role if exists "example$loader";
drop role if exists chemrps_users;
create role chemrps_users;
create role bcf_authenticator login password 'bcf_authenticator';
create role "example$viewer" login password '<viewer-db-password>' in role chemrps_users;
create role "example$loader" login password 'loader-db-password' in role chemrps_users;
create database :"db";
-- the cartridge's own SQL helpers call other rdkit functions unqualified
alter database :"db" set search_path = "$user", public, rdkit;
\connect :db
set client_min_messages = warning;
create schema rdkit;
create extension rdkit schema rdkit;
grant usage on schema rdkit to public;

-- GetDBuser: the password of a database login
create schema bcf_auth;
create table bcf_auth.user_mappings (db_user_name text primary key, db_password text not null);
insert into bcf_auth.user_mappings values
  ('example$viewer', '<viewer-db-password>'),
  ('example$loader', 'loader-db-password');
grant usage on schema bcf_auth to bcf_authenticator;
grant select on bcf_auth.user_mappings to bcf_authenticator;

-- registered compounds; names in upper case, everything else computed by RDKit from the molfile
create schema bcf_reg;
create table bcf_reg.compounds (
  id integer generated always as identity primary key,
  name text not null unique,
  molfile text not null,
  molecule rdkit.mol not null,
  svg_rendering text,
  mw_avg double precision,
  sum_formula text,
  duplicate_reason text,
  registration_time timestamp not null default localtimestamp);
create function bcf_reg.compounds_from_molfile() returns trigger language plpgsql as $$
begin
  new.name := upper(new.name);
  new.molecule := rdkit.mol_from_ctab(new.molfile::cstring);
  if new.molecule is null then
    raise exception 'RDKit can not read the molfile of compound %', new.name;
  end if;
  new.svg_rendering := rdkit.mol_to_svg(new.molecule)::text;
  new.mw_avg := rdkit.mol_amw(new.molecule)::numeric::double precision;
  new.sum_formula := rdkit.mol_formula(new.molecule)::text;
  return new;
end $$;
create trigger compounds_from_molfile before insert on bcf_reg.compounds
  for each row execute function bcf_reg.compounds_from_molfile();

-- searches run, per database login
create table bcf_reg.query_runs (
  no integer generated always as identity primary key,
  db_user text not null default current_user,
  hit_count integer not null,
  search_results text not null);

-- a query structure: a molfile, or else a SMILES
create function bcf_reg.query_mol(query text) returns rdkit.mol language plpgsql immutable as $$
declare
  m rdkit.mol := case when position(E'\n' in query) > 0 then rdkit.mol_from_ctab(query::cstring)
                 else rdkit.mol_from_smiles(query::cstring) end;
begin
  if m is null then
    raise exception 'RDKit can not read the query structure %', query;
  end if;
  return m;
end $$;

-- registration side
create schema bcf_reg_web_facade;
create view bcf_reg_web_facade."v$compounds_edit" as
  select id, molfile, name, duplicate_reason from bcf_reg.compounds;
create view bcf_reg_web_facade."v$cmp_compounds" as
  select name, svg_rendering, mw_avg, sum_formula from bcf_reg.compounds;
create view bcf_reg_web_facade."v$cmp_overview" as
  select id, svg_rendering, mw_avg, sum_formula from bcf_reg.compounds;
-- the registered compounds with the same structure as the molfile (none for a molfile RDKit can't read)
create function bcf_reg_web_facade.get_structure_duplicates(molfile text, compound_id_to_exclude text)
returns table (compound_name text, duplicate_reason text) language sql stable as $$
  select c.name, c.duplicate_reason from bcf_reg.compounds c
  where c.molecule operator(rdkit.@=) rdkit.mol_from_ctab($1::cstring)
    and c.name is distinct from upper($2)
  order by c.name
$$;

-- query side
create schema bcf_reg_facade;
create view bcf_reg_facade."v$qry$cmp_compounds" as
  select name as compound_no, molecule, mw_avg, registration_time from bcf_reg.compounds;
create view bcf_reg_facade."v$query_runs" as
  select no as "No", hit_count as "Hit count", search_results from bcf_reg.query_runs
  where db_user = current_user;
create view bcf_reg_facade."v$latest_query_run" as
  select "No" from bcf_reg_facade."v$query_runs" order by "No" desc limit 1;

-- the fields of a root that can be queried
create function bcf_reg_facade.get_query_fields(a_root_name text)
returns table (item_id integer, field_name text) language sql stable as $$
  select a.attnum::integer, a.attname::text from pg_attribute a
  where $1 = 'compounds' and a.attrelid = 'bcf_reg_facade."v$qry$cmp_compounds"'::regclass and a.attnum > 0
  order by a.attnum
$$;

create function bcf_reg_facade.init_query_fields_upload() returns void language plpgsql as $$
begin
  create temp table if not exists "tmp$query_fields_uploaded" (
    item_no integer, item_id integer, field_name text, operator text, similarity text,
    criteria_text text, criteria_number double precision, criteria_from timestamp, criteria_to timestamp);
  truncate pg_temp."tmp$query_fields_uploaded";
end $$;

create procedure bcf_reg_facade.init_current_list() language plpgsql as $$
begin
  create temp table if not exists "tmp$current_list" (id text);
  truncate pg_temp."tmp$current_list";
end $$;

-- all uploaded criteria taken together; the hits replace the current list (searched within it when
-- within_current_list) and are recorded as a run of the connected login
create procedure bcf_reg_facade.execute_search(a_root_name text, within_current_list boolean)
language plpgsql as $$
declare
  c record;
  lhs text;
  rhs text;
  cond text;
  conditions text := 'true';
  hits text[];
begin
  if a_root_name is distinct from 'compounds' then
    raise exception 'Unknown query root %', a_root_name;
  end if;
  for c in
    select u.*, a.atttypid as field_type from pg_temp."tmp$query_fields_uploaded" u
    left join pg_attribute a on a.attrelid = 'bcf_reg_facade."v$qry$cmp_compounds"'::regclass
      and a.attname = u.field_name and a.attnum > 0
    order by u.item_no
  loop
    if c.field_type is null then
      raise exception 'Unknown query field %', c.field_name;
    elsif c.similarity = '1' then
      continue; -- a similarity criterion keeps every compound: current_list_by_similarity ranks them
    elsif c.field_type = 'rdkit.mol'::regtype then
      rhs := format('bcf_reg.query_mol(%L)', c.criteria_text);
      cond := case c.operator
        when '=' then format('%I operator(rdkit.@=) %s', c.field_name, rhs)
        when '<>' then format('not %I operator(rdkit.@=) %s', c.field_name, rhs)
        when 'contains' then format('%I operator(rdkit.@>) %s', c.field_name, rhs)
        when 'contains not' then format('not %I operator(rdkit.@>) %s', c.field_name, rhs) end;
    else
      if c.field_type = 'timestamp'::regtype then
        lhs := format('%I::date', c.field_name);
        rhs := format('%L::date', c.criteria_from);
      elsif c.field_type = 'double precision'::regtype then
        lhs := format('%I', c.field_name);
        rhs := format('%L::double precision', c.criteria_number);
      else
        lhs := format('upper(%I)', c.field_name);
        rhs := format('upper(%L)', c.criteria_text);
      end if;
      cond := case c.operator
        when '=' then format('%s = %s', lhs, rhs)
        when '<>' then format('%s <> %s', lhs, rhs)
        when '<=' then format('%s <= %s', lhs, rhs)
        when '>=' then format('%s >= %s', lhs, rhs)
        when 'between' then format('%s between %s and %L::date', lhs, rhs, c.criteria_to)
        when 'like' then format('%s like %s', lhs, rhs)
        when 'not like' then format('%s not like %s', lhs, rhs)
        when 'contains' then format('strpos(%s, %s) > 0', lhs, rhs)
        when 'contains not' then format('strpos(%s, %s) = 0', lhs, rhs)
        -- the items stand quoted in the text: 'A' || Chr(10) || 'B'
        when 'in list' then format('%s = any (array(select upper(m[1]) from regexp_matches(%L, %L, %L) m))',
                                   lhs, c.criteria_text, '''([^'']*)''', 'g') end;
    end if;
    if cond is null then
      raise exception 'Operator % is not supported for query field %', c.operator, c.field_name;
    end if;
    conditions := conditions || ' and ' || cond;
  end loop;
  if within_current_list then
    conditions := conditions || ' and compound_no in (select upper(id) from pg_temp."tmp$current_list")';
  end if;
  execute 'select coalesce(array_agg(compound_no order by compound_no), ''{}'') from bcf_reg_facade."v$qry$cmp_compounds" where '
    || conditions into hits;
  truncate pg_temp."tmp$current_list";
  insert into pg_temp."tmp$current_list" select unnest(hits);
  insert into bcf_reg.query_runs (hit_count, search_results) values (cardinality(hits), array_to_string(hits, ';'));
end $$;

-- the current list, most similar to the query structure first, on Morgan fingerprints
create function bcf_reg_facade.current_list_by_similarity(query text, similarity_type integer)
returns table (id text, similarity double precision) language plpgsql stable as $$
declare
  fp rdkit.bfp := rdkit.morganbv_fp(bcf_reg.query_mol(query));
begin
  if similarity_type not in (1, 2) then
    raise exception 'Unknown similarity type % (1 Tanimoto, 2 Dice)', similarity_type;
  end if;
  return query
    select l.id, case similarity_type when 1 then rdkit.tanimoto_sml(fp, rdkit.morganbv_fp(c.molecule))
                 else rdkit.dice_sml(fp, rdkit.morganbv_fp(c.molecule)) end as sml
    from pg_temp."tmp$current_list" l join bcf_reg_facade."v$qry$cmp_compounds" c on c.compound_no = l.id
    order by sml desc, l.id;
end $$;

grant usage on schema bcf_reg, bcf_reg_web_facade, bcf_reg_facade to chemrps_users;
grant select on bcf_reg.compounds, bcf_reg_web_facade."v$compounds_edit", bcf_reg_web_facade."v$cmp_compounds", bcf_reg_web_facade."v$cmp_overview",
  bcf_reg_facade."v$qry$cmp_compounds", bcf_reg_facade."v$query_runs", bcf_reg_facade."v$latest_query_run"
  to chemrps_users;
-- insert ... returning reads the view too
grant insert on bcf_reg_web_facade."v$compounds_edit", bcf_reg.query_runs to chemrps_users;
