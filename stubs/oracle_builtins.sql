-- Stand-in for Oracle built-in functions that MariaDB's Oracle mode lacks: only those the library's SQL calls.
DELIMITER $$
CREATE OR REPLACE FUNCTION trunc(tdDate DATE) RETURN DATE AS
BEGIN
  RETURN DATE(tdDate);
END;
$$
CREATE OR REPLACE FUNCTION to_number(tcText VARCHAR2) RETURN NUMBER AS
BEGIN
  RETURN CAST(tcText AS DOUBLE);
END;
$$
DELIMITER ;
