-- The timetable database. The code reads rows by index, so the columns keep this order.
CREATE TABLE class (
    id int IDENTITY(1,1) PRIMARY KEY,
    text nvarchar(100) NOT NULL,
    startdate datetime NOT NULL,
    enddate datetime NOT NULL,
    classroom nchar(10) NOT NULL,
    rowspan int NOT NULL,
    color nchar(10) NULL
);

CREATE TABLE user_table (
    id int IDENTITY(1,1) PRIMARY KEY,
    username nchar(20) NOT NULL,
    password nchar(20) NOT NULL
);

INSERT INTO user_table (username, password) VALUES ('admin', 'admin1234');
