/*
 * Command-line demo choosing a mode from the first argument: listen prints each received message
 * with its sender until Enter is pressed, send delivers one text to an address and port, and
 * broadcast sends text to a port.
 */
using System;
using System.Text;
using UDPSupport;

// With no arguments the empty string matches no case, so the usage line is printed.
switch (args.Length > 0 ? args[0] : "") {
    case "listen":
        ReceiverSocket receiver = new ReceiverSocket(int.Parse(args[1]));
        receiver.OnReceive += (msg, from) => Console.WriteLine(from + ": " + Encoding.UTF8.GetString(msg));
        receiver.StartReceive();
        Console.WriteLine("Listening; press Enter to stop.");
        Console.ReadLine();
        receiver.StopReceiving();
        break;
    case "send":
        new SendSocket(args[1], int.Parse(args[2])).Send(args[3]);
        break;
    case "broadcast":
        new BroadcastSocket(int.Parse(args[1])).Broadcast(args[2]);
        break;
    default:
        Console.WriteLine("usage: listen PORT | send ADDRESS PORT TEXT | broadcast PORT TEXT");
        break;
}
