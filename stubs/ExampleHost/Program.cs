/*
 * Example host's console: starts the plug-in as the Miranda IM host does, then acts as the host
 * on typed commands. Not the real host.
 */
using System;
using System.Linq;

namespace ExampleHost
{
    static class Program
    {
        const string Help = "commands: add JID | open JID | close JID | recv JID TEXT | send JID TEXT | press JID ID | options | list | quit";

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ExampleHost PLUGIN.dll PROFILE_DIR [CONTACT_JID...]");
                return 1;
            }
            var host = new Host();
            host.Start(args[0], args[1], args.Skip(2).ToArray());
            Console.WriteLine(Help);
            for (string line; (line = Console.ReadLine()) != null;)
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3);
                string command = parts[0];
                IntPtr hContact = parts.Length > 1 ? host.Find(parts[1]) : IntPtr.Zero;
                string text = parts.Length > 2 ? parts[2] : "";
                if (parts.Length > 1 && hContact == IntPtr.Zero && command != "add")
                {
                    Console.WriteLine("no contact " + parts[1]);
                    continue;
                }
                switch (command)
                {
                    case "add": Console.WriteLine("contact " + host.AddContact(parts[1])); break;
                    case "open": host.OpenChat(hContact); break;
                    case "close": host.CloseChat(hContact); break;
                    case "recv": host.Receive(hContact, text); break;
                    case "send": host.Send(hContact, text); break;
                    case "press": host.PressButton(hContact, uint.Parse(text)); break;
                    case "options": host.OpenOptions(); Console.WriteLine("options pages: " + string.Join(", ", host.OptionPages)); break;
                    case "list": host.List().ToList().ForEach(Console.WriteLine); break;
                    case "quit": return 0;
                    case "": break;
                    default: Console.WriteLine(Help); break;
                }
            }
            return 0;
        }
    }
}
