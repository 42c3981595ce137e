using System;

// Runs a module's code across a boundary: a network connection (client and server UserLib calls carried as
// commands) or a Python door script.
public class Interop
{
    public enum InteropType
    {
        Network,
        Python
    }
}
