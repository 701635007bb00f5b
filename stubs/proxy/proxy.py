#!/usr/bin/env python3
# Stand-in for the user's web proxy: an HTTP proxy on 127.0.0.1 that tunnels CONNECT requests. Every tunnel goes to
# this machine (127.0.0.1 at the requested port), as no other host is reachable here, so a name such as podpis.test
# reaches the server stand-in. It asks for no credentials. Setting: PODPIS_PROXY_PORT (3128).
import asyncio
import os


async def pipe(reader, writer):
    try:
        while data := await reader.read(65536):
            writer.write(data)
            await writer.drain()
    except ConnectionError:
        pass
    finally:
        writer.close()


async def handle(client_reader, client_writer):
    request = await client_reader.readuntil(b"\r\n\r\n")
    method, target = request.decode("latin-1").split(" ")[:2]
    if method != "CONNECT":
        client_writer.write(b"HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n")
        client_writer.close()
        return
    print("CONNECT " + target, flush=True)
    server_reader, server_writer = await asyncio.open_connection("127.0.0.1", int(target.rsplit(":", 1)[1]))
    client_writer.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
    await asyncio.gather(pipe(client_reader, server_writer), pipe(server_reader, client_writer))


async def main():
    port = int(os.environ.get("PODPIS_PROXY_PORT", "3128"))
    server = await asyncio.start_server(handle, "127.0.0.1", port)
    print("Proxy stand-in listening on http://127.0.0.1:" + str(port), flush=True)
    await server.serve_forever()


asyncio.run(main())
