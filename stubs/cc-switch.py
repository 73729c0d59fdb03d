#!/usr/bin/env python3
"""Plain stand-in for the CC Switch desktop app, for running the program where it is not installed.

  cc-switch.py install        registers this script as the ccswitch link handler in the place
                              where Mono keeps HKEY_CLASSES_ROOT, and creates ~/.cc-switch/cc-switch.db
                              with a providers table holding one current codex provider.
  cc-switch.py ccswitch://... appends the link to ~/.cc-switch/imports.log.
"""
import os
import sqlite3
import sys
from xml.sax.saxutils import escape

HOME = os.path.join(os.path.expanduser("~"), ".cc-switch")
COMMAND_KEY = "/etc/mono/registry/ClassesRoot/ccswitch/shell/open/command"


def install():
    os.makedirs(COMMAND_KEY, exist_ok=True)
    command = '"%s" "%s" "%%1"' % (sys.executable, os.path.abspath(__file__))
    with open(os.path.join(COMMAND_KEY, "values.xml"), "w", encoding="utf-8") as f:
        f.write('<values>\n<value name=""\ntype="string">%s</value>\n</values>\n' % escape(command, {'"': "&quot;"}))
    os.makedirs(HOME, exist_ok=True)
    with sqlite3.connect(os.path.join(HOME, "cc-switch.db")) as db:
        db.execute("CREATE TABLE IF NOT EXISTS providers(id TEXT, app_type TEXT, is_current INTEGER, settings_config TEXT)")
        if not db.execute("SELECT 1 FROM providers WHERE app_type='codex' AND is_current=1").fetchone():
            db.execute("INSERT INTO providers VALUES(?, ?, ?, ?)", ("default", "codex", 1, "{}"))


if __name__ == "__main__":
    if sys.argv[1:] == ["install"]:
        install()
    elif len(sys.argv) == 2 and sys.argv[1].startswith("ccswitch://"):
        os.makedirs(HOME, exist_ok=True)
        with open(os.path.join(HOME, "imports.log"), "a", encoding="utf-8") as f:
            f.write(sys.argv[1] + "\n")
    else:
        sys.exit(__doc__)
