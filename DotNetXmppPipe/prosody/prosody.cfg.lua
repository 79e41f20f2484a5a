-- Prosody for the XMPP pipe on this machine: plain sign-in without TLS on loopback, and the
-- accounts of groups.txt in each other's roster, so that their presence reaches each other.
interfaces = { "127.0.0.1" }
pidfile = "/tmp/prosody-pipe.pid"
modules_enabled = { "roster"; "saslauth"; "disco"; "ping"; "private"; "groups" }
c2s_require_encryption = false
allow_unencrypted_plain_auth = true
authentication = "internal_hashed"
groups_file = "groups.txt"
certificates = "/etc/prosody/certs"
log = { info = "*console" }

VirtualHost "localhost"
