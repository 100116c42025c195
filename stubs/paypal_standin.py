#!/usr/bin/env python3
"""Stand-in for the PayPal REST API (a billing service is not rebuilt here).

Serves, on 127.0.0.1, the calls PayPalPaymentService makes: POST /v1/oauth2/token,
POST /v2/checkout/orders, GET /v2/checkout/orders/{id} and POST /v2/checkout/orders/{id}/capture.
It answers unpaid: an order is never approved by itself, and its capture is refused
(422 ORDER_NOT_APPROVED) unless a test approved it first with
POST /test/orders/{id}/approve. GET /checkout?token={id} is a page that approves nothing.

Usage: python3 stubs/paypal_standin.py PORT   (then DRADANO_PAYPAL_URL=http://127.0.0.1:PORT)
"""
import json
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

orders = {}
tokens = set()


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Bearer ") and auth[7:] in tokens:
            return True
        self.send(401, {"error": "invalid_token"})
        return False

    def do_GET(self):
        parts = self.path.strip("/").split("/")
        if parts[0].startswith("checkout"):
            page = b"<html><body>Checkout stand-in: no payment is taken here.</body></html>"
            self.send_response(200)
            self.send_header("Content-Type", "text/html")
            self.send_header("Content-Length", str(len(page)))
            self.end_headers()
            self.wfile.write(page)
        elif parts[:3] == ["v2", "checkout", "orders"] and len(parts) == 4:
            if self.authorized():
                order = orders.get(parts[3])
                self.send(200, order) if order else self.send(404, {"name": "RESOURCE_NOT_FOUND"})
        else:
            self.send(404, {"name": "NOT_FOUND"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        parts = self.path.strip("/").split("/")
        if parts == ["v1", "oauth2", "token"]:
            if not self.headers.get("Authorization", "").startswith("Basic ") or b"grant_type=client_credentials" not in body:
                self.send(401, {"error": "invalid_client"})
                return
            token = uuid.uuid4().hex
            tokens.add(token)
            self.send(200, {"access_token": token, "token_type": "Bearer", "expires_in": 32400})
        elif parts == ["v2", "checkout", "orders"]:
            if self.authorized():
                request = json.loads(body or b"{}")
                order_id = uuid.uuid4().hex[:17].upper()
                orders[order_id] = {"id": order_id, "status": "CREATED", "intent": request.get("intent"),
                                    "purchase_units": request.get("purchase_units", [])}
                self.send(201, orders[order_id])
        elif parts[:3] == ["v2", "checkout", "orders"] and len(parts) == 5 and parts[4] == "capture":
            if self.authorized():
                order = orders.get(parts[3])
                if not order:
                    self.send(404, {"name": "RESOURCE_NOT_FOUND"})
                elif order["status"] != "APPROVED":
                    self.send(422, {"name": "UNPROCESSABLE_ENTITY", "details": [{"issue": "ORDER_NOT_APPROVED"}]})
                else:
                    order["status"] = "COMPLETED"
                    self.send(201, order)
        elif parts[:2] == ["test", "orders"] and len(parts) == 4 and parts[3] == "approve":
            order = orders.get(parts[2])
            if order and order["status"] == "CREATED":
                order["status"] = "APPROVED"
                self.send(200, order)
            else:
                self.send(404, {"name": "RESOURCE_NOT_FOUND"})
        else:
            self.send(404, {"name": "NOT_FOUND"})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
