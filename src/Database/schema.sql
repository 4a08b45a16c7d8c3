-- The PostgreSQL store's tables (PostgresGameStore), created when missing. Character state, guild
-- members and audit detail are kept as the JSON the server already writes, so every field round-trips.

CREATE TABLE IF NOT EXISTS accounts (
    account_id      text PRIMARY KEY,
    username        text NOT NULL,
    password_hash   text NOT NULL,
    created         timestamptz NOT NULL,
    last_login      timestamptz,
    character_slots int NOT NULL,
    email           text,
    email_verified  boolean NOT NULL DEFAULT false,
    flags           int NOT NULL DEFAULT 0
);
-- Usernames are unique ignoring case.
CREATE UNIQUE INDEX IF NOT EXISTS accounts_username ON accounts (lower(username));

CREATE TABLE IF NOT EXISTS characters (
    seq          bigint GENERATED ALWAYS AS IDENTITY,  -- creation order, the account's listing order
    character_id text PRIMARY KEY,
    account_id   text NOT NULL REFERENCES accounts ON DELETE CASCADE,
    name         text NOT NULL,
    state        jsonb NOT NULL
);
CREATE INDEX IF NOT EXISTS characters_account ON characters (account_id);

CREATE TABLE IF NOT EXISTS guilds (
    guild_id            text PRIMARY KEY,
    name                text NOT NULL,
    leader_character_id text NOT NULL,
    members             jsonb NOT NULL,
    created_at          timestamptz NOT NULL
);
-- Guild names are unique server-wide, ignoring case.
CREATE UNIQUE INDEX IF NOT EXISTS guilds_name ON guilds (lower(name));

-- One ban per account name, ignoring case. A NULL until is permanent.
CREATE TABLE IF NOT EXISTS bans (
    account text NOT NULL,
    until   timestamptz,
    reason  text NOT NULL,
    banned_by text NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS bans_account ON bans (lower(account));

CREATE TABLE IF NOT EXISTS audit (
    id           bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    at           timestamptz NOT NULL DEFAULT now(),
    kind         text NOT NULL,
    account_id   text,
    character_id text,
    detail       jsonb
);

-- Minted by the login service, redeemed once by a world.
CREATE TABLE IF NOT EXISTS login_tickets (
    ticket     text PRIMARY KEY,
    account_id text NOT NULL REFERENCES accounts ON DELETE CASCADE,
    expires_at timestamptz NOT NULL
);

-- One row a world: its latest report.
CREATE TABLE IF NOT EXISTS worlds (
    name        text PRIMARY KEY,
    host        text NOT NULL,
    port        int NOT NULL,
    protocol    int NOT NULL,
    online      int NOT NULL,
    max_players int NOT NULL,
    reported_at timestamptz NOT NULL
);
