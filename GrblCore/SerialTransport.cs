using System.IO.Ports;

namespace GrblCore;

/// <summary>An <see cref="IGrblTransport"/> over a real serial port.</summary>
public sealed class SerialTransport : IGrblTransport
{
    readonly SerialPort _port;

    SerialTransport(SerialPort port) => _port = port;

    /// <summary>Opens the port at the given speed, 8N1, lines ending in a newline.</summary>
    public static SerialTransport Open(string portName, int baudRate)
    {
        var port = new SerialPort(portName, baudRate)
        {
            NewLine = "\n",
            Encoding = System.Text.Encoding.ASCII,
            ReadTimeout = 500,
            WriteTimeout = 2000,
        };
        port.Open();
        return new SerialTransport(port);
    }

    public bool IsOpen => _port.IsOpen;

    /// <summary>
    /// Windows lists its ports by name; elsewhere the device node disappears with the device.
    /// </summary>
    public bool IsPresent => SerialPort.GetPortNames().Contains(_port.PortName) || File.Exists(_port.PortName);

    public string? ReadLine()
    {
        try
        {
            return _port.ReadLine().TrimEnd('\r');
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    public void Write(byte[] data) => _port.Write(data, 0, data.Length);

    public void Dispose() => _port.Dispose();
}
