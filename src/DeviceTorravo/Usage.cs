/*
 * Lists the possible usage states of a driver or package as an enum.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace DeviceTorravo
{
    internal enum Usage { Used, Absent, Unknown, Unused, Older, Inbox }
}
