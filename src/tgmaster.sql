CREATE TABLE portal (
    portal_id INT NOT NULL PRIMARY KEY,
    name NVARCHAR(50) NOT NULL,
    oauth_method NVARCHAR(50),
    oauth_url_browser_login NVARCHAR(255),
    oauth_url_access_token NVARCHAR(255),
    oauth_url_renew_token NVARCHAR(255),
    oauth_url_logout NVARCHAR(255)
);

CREATE TABLE account (
    account_id INT NOT NULL PRIMARY KEY,
    user_name NVARCHAR(50) NOT NULL,
    password NVARCHAR(50) NOT NULL,
    passhash VARBINARY(64)
);

CREATE TABLE portal_account_xref (
    portal_account_xref_id INT NOT NULL PRIMARY KEY,
    account_id INT NOT NULL,
    portal_id INT NOT NULL,
    portal_userid INT NOT NULL,
    portal_username NVARCHAR(50),
    access_token NVARCHAR(255),
    portal_info_1 NVARCHAR(255),
    last_access_date DATETIME
);
