CREATE TABLE Info (id int NOT NULL, name nvarchar(50) NOT NULL);
