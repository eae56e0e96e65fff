// Stand-in for the maker's GALVOLIN secure-file library, which cannot be had. Only the members that
// the project calls are here: a buffer is sealed with a fresh symmetric key (KSecure.SymmIOS, AES),
// and that key is wrapped with each user's RSA public key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GALVOLIN
{
    public enum GXKFILETYPE
    {
        GXKFILE_SPECIAL_COMMUNICATION
    }

    public class GalaxkeyUser
    {
        public string AsymmKey { get; set; }
        public string EmailId { get; set; }
        public bool Owner { get; set; }
    }

    public class SecuredDocument
    {
        public string Name { get; set; }
        public GXKFILETYPE Type { get; set; }
    }

    public class GALVOLINFile
    {
        private readonly List<GalaxkeyUser> m_lstUsers = new List<GalaxkeyUser>();
        private readonly List<SecuredDocument> m_lstDocuments = new List<SecuredDocument>();

        public byte[] InputData { get; set; }
        public byte[] OutputData { get; set; }
        public bool ForCommunication { get; set; }
        public string Error { get; set; }

        public void fnAddUser(GalaxkeyUser objUser)
        {
            m_lstUsers.Add(objUser);
        }

        public void fnAddDocument(SecuredDocument objDocument)
        {
            m_lstDocuments.Add(objDocument);
        }

        /// <summary>
        /// Layout: documents (name, type), users (name, wrapped key), then the sealed InputData.
        /// </summary>
        public int fnSecureBuffer()
        {
            try
            {
                if (m_lstUsers.Count == 0)
                {
                    Error = "No user to secure the buffer for";
                    return -1;
                }
                byte[] abyKey = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(abyKey);
                }
                string strKey = Convert.ToBase64String(abyKey);
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter writer = new BinaryWriter(ms))
                {
                    writer.Write(m_lstDocuments.Count);
                    foreach (SecuredDocument objDocument in m_lstDocuments)
                    {
                        writer.Write(objDocument.Name ?? "");
                        writer.Write((int)objDocument.Type);
                    }
                    writer.Write(m_lstUsers.Count);
                    foreach (GalaxkeyUser objUser in m_lstUsers)
                    {
                        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                        {
                            rsa.FromXmlString(objUser.AsymmKey);
                            writer.Write(objUser.EmailId ?? "");
                            writer.Write(Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(strKey), true)));
                        }
                    }
                    writer.Write(KSecure.SymmIOS.Encrypt(Convert.ToBase64String(InputData), strKey));
                    writer.Flush();
                    OutputData = ms.ToArray();
                }
                return 0;
            }
            catch (Exception exp)
            {
                Error = exp.Message;
                return -1;
            }
        }

        /// <summary>
        /// Finds strUserName's entry (ignoring case), unwraps the key with strPrivateKey and puts
        /// the plain data in OutputData.
        /// </summary>
        public int fnRestoreFromBuffer(string strUserName, string strPrivateKey)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(InputData)))
                {
                    m_lstDocuments.Clear();
                    for (int nCount = reader.ReadInt32(); nCount > 0; nCount--)
                    {
                        m_lstDocuments.Add(new SecuredDocument() { Name = reader.ReadString(), Type = (GXKFILETYPE)reader.ReadInt32() });
                    }
                    string strWrappedKey = null;
                    for (int nCount = reader.ReadInt32(); nCount > 0; nCount--)
                    {
                        string strName = reader.ReadString();
                        string strWrapped = reader.ReadString();
                        if (strName.Equals(strUserName, StringComparison.OrdinalIgnoreCase))
                        {
                            strWrappedKey = strWrapped;
                        }
                    }
                    if (strWrappedKey == null)
                    {
                        Error = "User " + strUserName + " is not in the file";
                        return -1;
                    }
                    string strKey, strData;
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(strPrivateKey);
                        strKey = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(strWrappedKey), true));
                    }
                    if (!KSecure.SymmIOS.Decrypt(reader.ReadString(), strKey, out strData))
                    {
                        Error = "The secured data is damaged";
                        return -1;
                    }
                    OutputData = Convert.FromBase64String(strData);
                }
                return 0;
            }
            catch (Exception exp)
            {
                Error = exp.Message;
                return -1;
            }
        }
    }
}
