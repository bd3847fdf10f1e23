CREATE TABLE IF NOT EXISTS EndPointKeys (Guid guid PRIMARY KEY, Tenant guid, IsEnabled bit, Configuration text, LastUpdateFromAzureUtc datetime, Key text, LoginAzureAdId text, LoginClientId text, LoginClientKey text);
CREATE TABLE IF NOT EXISTS Workers (Id INTEGER PRIMARY KEY, Tenant guid, Name text, SiteCollection text, LastOnlineUtc datetime, Sessions int, PowerState text);
CREATE TABLE IF NOT EXISTS SessionStates (Id INTEGER PRIMARY KEY, Tenant guid, Worker text, SiteCollection text, TimeUtc datetime, Sessions int);
CREATE TABLE IF NOT EXISTS SiteCollectionStates (Id INTEGER PRIMARY KEY, Tenant guid, SiteCollection text, LocalTime datetime, Sessions int, Workers int);
