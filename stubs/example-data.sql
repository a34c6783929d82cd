INSERT INTO portal (portal_id, name, oauth_method, oauth_url_browser_login, oauth_url_access_token, oauth_url_renew_token, oauth_url_logout) VALUES
    (1, 'Main portal', 'oauth2', 'https://portal.example/dialog/oauth', 'https://api.portal.example/oauth/access_token', 'https://api.portal.example/oauth/access_token', 'https://portal.example/logout'),
    (2, 'Second portal', 'none', NULL, NULL, NULL, NULL);

INSERT INTO account (account_id, user_name, password, passhash) VALUES
    (1, 'alice', 'alice-password', X'A1B2C3D4'),
    (2, 'bob', 'bob-password', NULL);

INSERT INTO portal_account_xref (portal_account_xref_id, account_id, portal_id, portal_userid, portal_username, access_token) VALUES
    (1, 1, 1, 4242, 'alice_portal', 'first-token'),
    (2, 2, 1, 4343, 'bob_portal', 'first-token'),
    (3, 2, 2, 77, 'bob_second', 'first-token'),
    (4, 1, 2, 88, 'alice_second', NULL);
