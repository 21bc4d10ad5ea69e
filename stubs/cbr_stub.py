#!/usr/bin/env python3
"""Local stand-in for the central bank's daily rates service (cbr.ru/scripts/XML_daily.asp).

Serves GET /scripts/XML_daily.asp?date_req=dd/MM/yyyy on 127.0.0.1 from a rates table
(date;code;nominal;value;name, value with a comma decimal) for the latest date on or before the
one asked, as the bank does: windows-1251 XML with comma decimals and Nominal.
No date_req means today; no date on or before it gives 404.

Usage: python3 stubs/cbr_stub.py PORT [RATES_CSV]   (default table: cbr_rates.csv beside this file)
Point the program at it: BRARETOR_CBR_URL=http://127.0.0.1:PORT/scripts/XML_daily.asp
"""
import csv, datetime, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse
from xml.sax.saxutils import escape

port = int(sys.argv[1])
table = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "cbr_rates.csv")

rates = {}  # date -> [(code, nominal, value, name)]
with open(table, encoding="utf-8", newline="") as f:
    for row in csv.reader(f, delimiter=";"):
        if row and not row[0].startswith("#") and row[0] != "date":
            rates.setdefault(datetime.date.fromisoformat(row[0]), []).append(row[1:5])


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/scripts/XML_daily.asp":
            return self.send_error(404)
        asked = parse_qs(url.query).get("date_req")
        day = datetime.datetime.strptime(asked[0], "%d/%m/%Y").date() if asked else datetime.date.today()
        known = [d for d in rates if d <= day]
        if not known:
            return self.send_error(404)
        date = max(known)
        valutes = "".join(
            f"<Valute><NumCode/><CharCode>{escape(code)}</CharCode><Nominal>{nominal}</Nominal>"
            f"<Name>{escape(name)}</Name><Value>{value}</Value></Valute>"
            for code, nominal, value, name in rates[date])
        body = (f'<?xml version="1.0" encoding="windows-1251"?>'
                f'<ValCurs Date="{date:%d.%m.%Y}" name="Foreign Currency Market">{valutes}</ValCurs>').encode("cp1251")
        self.send_response(200)
        self.send_header("Content-Type", "application/xml; charset=windows-1251")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
print(f"listening on 127.0.0.1:{port}", flush=True)
server.serve_forever()
