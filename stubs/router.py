#!/usr/bin/env python3
# Stand-in for the LAN's UPnP Internet gateway device (the router), on loopback, for stubs/start and
# stubs/isolated. It answers SSDP M-SEARCH on 239.255.255.250:1900, serves a device description whose
# WANIPConnection:1 service takes AddPortMapping and DeletePortMapping, keeps the table of mappings,
# and prints it after each change. Like a router's permission rules, it refuses external ports below
# 1024 (UPnP error 606) and the deletion of a mapping it does not hold (714).
import http.server, re, socket, struct, threading, time

SERVICE = "urn:schemas-upnp-org:service:WANIPConnection:1"
DESCRIPTION = f"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0"><specVersion><major>1</major><minor>0</minor></specVersion>
<device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>Router stand-in</friendlyName>
<serviceList><service><serviceType>{SERVICE}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
<controlURL>/control</controlURL></service></serviceList></device></root>"""
ENVELOPE = ('<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/" '
            's:encodingStyle="http://schemas.xmlsoap.org/soap/encoding/"><s:Body>{}</s:Body></s:Envelope>')
FAULT = ('<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>'
         '<UPnPError xmlns="urn:schemas-upnp-org:control-1-0"><errorCode>{}</errorCode>'
         '<errorDescription>{}</errorDescription></UPnPError></detail></s:Fault>')
mappings = {}  # (external port, protocol) -> (internal client, internal port, description, expiry or 0)


def print_table():
    print("router: mappings:", flush=True)
    for (port, protocol), (client, internal, description, expiry) in sorted(mappings.items()):
        lease = f"{expiry - time.time():.0f} s" if expiry else "no expiry"
        print(f"router:   {protocol} {port} -> {client}:{internal} '{description}', lease {lease}", flush=True)


class Control(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", 'text/xml; charset="utf-8"')
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def refuse(self, code, description):
        self.answer(500, ENVELOPE.format(FAULT.format(code, description)))

    def do_GET(self):
        self.answer(200, DESCRIPTION)

    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"])).decode()
        action = self.headers.get("SOAPAction", "").strip('"').split("#")[-1]
        args = dict(re.findall(r"<(New\w+)>([^<]*)</\1>", body))
        key = (int(args.get("NewExternalPort", 0)), args.get("NewProtocol"))
        for old in [old for old, mapping in mappings.items() if 0 < mapping[3] < time.time()]:
            del mappings[old]  # leases that ran out
        if action == "AddPortMapping":
            if key[0] < 1024:
                return self.refuse(606, "Action not authorized")
            if key in mappings and mappings[key][0] != args["NewInternalClient"]:
                return self.refuse(718, "ConflictInMappingEntry")
            lease = int(args["NewLeaseDuration"])
            mappings[key] = (args["NewInternalClient"], args["NewInternalPort"], args["NewPortMappingDescription"], time.time() + lease if lease else 0)
        elif action == "DeletePortMapping":
            if key not in mappings:
                return self.refuse(714, "NoSuchEntryInArray")
            del mappings[key]
        else:
            return self.refuse(401, "Invalid Action")
        self.answer(200, ENVELOPE.format(f'<u:{action}Response xmlns:u="{SERVICE}"/>'))
        print(f"router: {action} {key[1]} {key[0]}", flush=True)
        print_table()

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Control)
threading.Thread(target=server.serve_forever, daemon=True).start()
ssdp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
ssdp.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
ssdp.bind(("", 1900))
ssdp.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, struct.pack("4s4s", socket.inet_aton("239.255.255.250"), socket.inet_aton("127.0.0.1")))
print(f"router: listening for SSDP on 239.255.255.250:1900, control on 127.0.0.1:{server.server_port}", flush=True)
while True:
    request, sender = ssdp.recvfrom(4096)
    if request.startswith(b"M-SEARCH"):
        ssdp.sendto((f"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nEXT:\r\n"
                     f"LOCATION: http://127.0.0.1:{server.server_port}/device.xml\r\nSERVER: Linux UPnP/1.0 router-stand-in\r\n"
                     f"ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n"
                     f"USN: uuid:router-stand-in::urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n").encode(), sender)
