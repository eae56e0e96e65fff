/*
 * Shared string constants: the server's key-refresh reply marker, a secure-communication failure
 * message and a document name.
 */
using System;

namespace CommunicationLayer_GWPAuth
{
    public class KCommunicationConstants
    {
        public const String REFRESH_KEYS = "REFRESH_KEYS";
        public const String UNABLE_TO_COMMUNICATE_SECURELY = "Unable to communicate with server in a secure way";
        public const String SECURE_DOCUMENT_NAME = "SecuredParams";
    }
}
