-- Stand-in for the repository tables that the modelling tool creates: only the columns ERA reads, for MariaDB and PostgreSQL.
CREATE TABLE t_object (Object_ID INT PRIMARY KEY, Object_Type VARCHAR(255), Name VARCHAR(255), Stereotype VARCHAR(255), ea_guid VARCHAR(50));
CREATE TABLE t_objectproperties (Object_ID INT, Property VARCHAR(255), Value VARCHAR(255), Notes TEXT);
