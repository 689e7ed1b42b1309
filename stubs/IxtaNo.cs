// Stand-in for the IxtaNo launcher, another program that is not in this repository: the setup
// carries it in its IxtaNo.zip bundle and starts it once installed. It only prints the folder it runs in.
using System;

internal static class IxtaNo {
    static void Main() {
        Console.WriteLine("IxtaNo : " + Environment.CurrentDirectory);
    }
}
