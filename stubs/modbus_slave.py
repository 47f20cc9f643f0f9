#!/usr/bin/python3
"""Stand-in for the Modbus RTU devices on the bus (encoders, EPV valve, temperature meter,
weighing scales): not a device model, one plain data store that answers every slave address,
served by pymodbus on the device end of a pseudo-terminal pair.

Usage: /usr/bin/python3 stubs/modbus_slave.py PORT
Coils, discrete inputs, holding and input registers run from address 0 to 11FFh; at the start
register A holds A and bit A is on when A is odd, until a master writes them.
Prints "ready" once the port is open.
"""
import asyncio
import sys

from pymodbus.datastore import (ModbusSequentialDataBlock, ModbusServerContext,
                                ModbusSlaveContext)
from pymodbus.server import StartAsyncSerialServer
from pymodbus.transaction import ModbusRtuFramer

SIZE = 0x1200


async def main(port):
    bits, registers = [a % 2 == 1 for a in range(SIZE)], list(range(SIZE))
    store = ModbusSlaveContext(di=ModbusSequentialDataBlock(0, bits),
                               co=ModbusSequentialDataBlock(0, list(bits)),
                               hr=ModbusSequentialDataBlock(0, list(registers)),
                               ir=ModbusSequentialDataBlock(0, registers),
                               zero_mode=True)
    server = await StartAsyncSerialServer(context=ModbusServerContext(slaves=store, single=True),
                                          framer=ModbusRtuFramer, port=port, baudrate=9600,
                                          defer_start=True)
    await server.start()
    print("ready", flush=True)
    await server.serve_forever()


if __name__ == "__main__":
    asyncio.run(main(sys.argv[1]))
