-- PostgreSQL schema of the back office: the tables, and one function for each stored procedure
-- that the programs call (the SQL Server stand-in runs SELECT * FROM <procedure>(<parameter> => <value>, ...)).

CREATE TABLE afip_batch_nocturno (
    idreg serial PRIMARY KEY,
    idtaken text NOT NULL,
    cuit text NOT NULL,
    ierror int
);

CREATE TABLE afip_batch_control (
    cuit text NOT NULL,
    fechanac text,
    fechadef text,
    claveasoc text,
    texto text
);

CREATE TABLE cendeu (
    codigo_ent text, fec_inf text, tipo text, iden text, actividad text, situacion text, prestamos text,
    particip text, garotor text, o_cptos text, garprefa text, garprefb text, singarpref text, cgarprefa text,
    cgarprefb text, sincgarpre text, previ text, deuda_cubr text, proc_jud text, refinanc text, rec_oblig text,
    sit_juridi text, irre_dispt text, dia_atraso text, vigente text, dbf_filename text
);

CREATE TABLE imperium_pdf (
    doc_id bigint PRIMARY KEY,
    path_previo text NOT NULL,
    listacuit text
);

-- Batch rows of that IDTaken not yet processed.
CREATE FUNCTION afip_get_batch_nocturno_id(pidtaken text) RETURNS TABLE (cuit text, idreg int) AS $$
    SELECT b.cuit, b.idreg FROM afip_batch_nocturno b WHERE b.idtaken = pidtaken AND b.ierror IS NULL ORDER BY b.idreg
$$ LANGUAGE sql;

CREATE FUNCTION afip_upd_batch_control(cuit text, fechanac text, fechadef text, claveasoc text, texto text) RETURNS void AS $$
    INSERT INTO afip_batch_control VALUES ($1, $2, $3, $4, $5)
$$ LANGUAGE sql;

-- Marks the row processed: 0 read, 1 failed.
CREATE FUNCTION afip_upd_batch_nocturno(idreg int, ierror text) RETURNS void AS $$
    UPDATE afip_batch_nocturno SET ierror = $2::int WHERE afip_batch_nocturno.idreg = $1
$$ LANGUAGE sql;

CREATE FUNCTION cendeu_mongo_batch(codigo_ent text, fec_inf text, tipo text, iden text, actividad text, situacion text,
    prestamos text, particip text, garotor text, o_cptos text, garprefa text, garprefb text, singarpref text,
    cgarprefa text, cgarprefb text, sincgarpre text, previ text, deuda_cubr text, proc_jud text, refinanc text,
    rec_oblig text, sit_juridi text, irre_dispt text, dia_atraso text, vigente text, dbf_filename text)
    RETURNS TABLE (resultado int) AS $$
    INSERT INTO cendeu VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19,
        $20, $21, $22, $23, $24, $25, $26);
    SELECT 1
$$ LANGUAGE sql;

-- Documents whose CUITs are not read yet.
CREATE FUNCTION imperium_pdf_extract_cuit() RETURNS TABLE (doc_id bigint, path_previo text) AS $$
    SELECT d.doc_id, d.path_previo FROM imperium_pdf d WHERE d.listacuit IS NULL ORDER BY d.doc_id
$$ LANGUAGE sql;

CREATE FUNCTION imperium_pdf_read(action text, dbid bigint, listacuit text) RETURNS void AS $$
    UPDATE imperium_pdf SET listacuit = $3 WHERE doc_id = $2
$$ LANGUAGE sql;
