# English texts for spam-blacklist (LANVEDOR_LANG=en); installed as /usr/local/share/lanvedor-spamguard/en.sed
s/^Fehler: /Error: /
s/^Gesperrt: /Blocked: /
s/^Schon gesperrt: /Already blocked: /
s/^Eigene Domain, nicht eingetragen: /Own domain, not entered: /
s/^Ungültig, übersprungen: /Invalid, skipped: /
s/^Keine IP-Adresse, übersprungen: /Not an IP address, skipped: /
s/^Freigegeben: /Unblocked: /
s/^War nicht gesperrt: /Was not blocked: /
s/ Eintrag\/Einträge verarbeitet, \([0-9]*\) neu\./ entr(y\/ies) processed, \1 new./
s/ Eintrag\/Einträge freigegeben\./ entr(y\/ies) unblocked./
s/ Eintrag\/Einträge geändert\./ entr(y\/ies) changed./
s/ Eintrag\/Einträge in der globalen Plesk-Liste\./ entr(y\/ies) in the global Plesk list./
s/ Sperrliste: \([0-9]*\) Einträge\./ Block list: \1 entries./
s/ Whitelist: \([0-9]*\) Einträge\./ Whitelist: \1 entries./
s/^Whitelist dazu: /Whitelist added: /
s/^Whitelist entfernt: /Whitelist removed: /
s/^Einträge: /Entries: /
s/^Sender-Liste: /Sender list: /
s/^Plesk: nicht vorhanden/Plesk: not present/
s/^Plesk: vorhanden/Plesk: present/
s/ Treffer$/ hits/
s/^Abweisungen gesamt: /Rejections total: /
s/^Plesk ist auf diesem Server nicht vorhanden, eine globale Liste gibt es hier nicht\./Plesk is not present on this server, so there is no global list here./
s/Die Listen von Postfix lassen sich nicht schreiben\./The Postfix tables cannot be written./
s/Keine Einträge übergeben\./No entries given./
s/Keine IP-Adressen übergeben\./No IP addresses given./
s/Unbekannter Befehl: /Unknown command: /
