#!/usr/bin/env python3
"""Stand-in for the XSheet currency rates server (http://rates.example/XSheet/currency.php).

Not part of XSheet: a small local HTTP server for running and testing the Currency dialog and
the currency() script function without the internet. It serves the file rates.txt beside this
script, in the format loadCurrency (src/XSheet.OptionsCurrencySheetFill.cs) parses: one line per currency,
SYMBOL~Name~Price (price = US dollars per unit; USD itself is left out, the client appends it),
then a line holding #end#. The file is read again on every request, so editing it and pressing
Reload in the dialog shows the change.

It answers every path, so XSheet reaches it as an HTTP proxy through the http_proxy setting that
Mono's WebClient honours (the proxy is sent the full URL):

    python3 stubs/ratesserver.py 8642 &
    http_proxy=http://127.0.0.1:8642 mono XSheet.exe

Usage: ratesserver.py [PORT [RATESFILE]]. PORT 0 lets the system pick a free port. The server
listens on 127.0.0.1 only and prints "PORT <n>" on its first line once it is listening.
"""
import http.server
import os
import sys


HERE = os.path.dirname(os.path.abspath(__file__))


class RatesHandler(http.server.BaseHTTPRequestHandler):
    rates_file = os.path.join(HERE, "rates.txt")

    def do_GET(self):
        with open(self.rates_file, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        sys.stderr.write("ratesserver: %s\n" % (fmt % args))


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8642
    if len(sys.argv) > 2:
        RatesHandler.rates_file = os.path.abspath(sys.argv[2])
    server = http.server.HTTPServer(("127.0.0.1", port), RatesHandler)
    print("PORT %d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
