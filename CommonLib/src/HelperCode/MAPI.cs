/*
 * Builds a Simple MAPI message from the collected recipients plus a subject and body, and hands it
 * to MAPISendMail. Recipients added with SetRecipient stay in the instance's list, so each later
 * SendMailPopup includes every recipient added so far. The list is copied into unmanaged memory
 * only for the duration of one send and is released afterwards.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Opens the default mail program's compose window (Simple MAPI, MAPISendMail with
    /// MAPI_DIALOG) with the recipients, subject and body filled in.
    /// </summary>
    public class MAPI
    {
        private const int MAPI_LOGON_UI = 0x00000001;
        private const int MAPI_DIALOG = 0x00000008;
        private const int MAPI_TO = 1;

        private readonly List<MapiRecipDesc> _recipients = new List<MapiRecipDesc>();

        public void SetRecipient(string email)
        {
            // The SMTP: prefix gives MAPI the address type along with the address; name carries
            // the same text for display.
            _recipients.Add(new MapiRecipDesc { recipClass = MAPI_TO, name = email, address = "SMTP:" + email });
        }

        /// <summary>
        /// The MAPI result code: 0 on success, 1 when the user cancelled.
        /// </summary>
        public int SendMailPopup(string subject, string body)
        {
            var message = new MapiMessage { subject = subject, noteText = body };
            // MAPI expects the recipients as one contiguous unmanaged array, so each struct is
            // written at offset i * size; with three recipients of size S they start at 0, S and
            // 2S.
            int size = Marshal.SizeOf(typeof(MapiRecipDesc));
            IntPtr recipients = IntPtr.Zero;
            if (_recipients.Count > 0)
            {
                recipients = Marshal.AllocHGlobal(size * _recipients.Count);
                for (int i = 0; i < _recipients.Count; i++)
                {
                    // false, because the block is fresh from AllocHGlobal and holds no earlier
                    // strings that would need freeing first.
                    Marshal.StructureToPtr(_recipients[i], recipients + i * size, false);
                }
            }
            message.recips = recipients;
            message.recipCount = _recipients.Count;
            try
            {
                // MAPI_LOGON_UI lets MAPI prompt for a logon if needed; MAPI_DIALOG shows the
                // compose window instead of sending straight away.
                return MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            }
            finally
            {
                if (recipients != IntPtr.Zero)
                {
                    for (int i = 0; i < _recipients.Count; i++)
                    {
                        // DestroyStructure frees the ANSI strings that StructureToPtr allocated
                        // for each recipient's name and address; freeing only the block would
                        // leave them allocated.
                        Marshal.DestroyStructure(recipients + i * size, typeof(MapiRecipDesc));
                    }
                    Marshal.FreeHGlobal(recipients);
                }
            }
        }

        [DllImport("MAPI32.DLL")]
        private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }
    }
}
