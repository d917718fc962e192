/*
 * Saves a text payload as a checkpoint file with four parts: a format line, a compatibility
 * string, the payload's SHA-256 hex digest, and then the payload. Write builds that layout in a
 * temporary file and swaps it in, keeping the previous file as a .bak copy. Read tries the main
 * file and, if it is damaged or unreadable, falls back to the .bak copy and reports this through
 * recovered.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixlaza
{
    internal static class CampaignStore
    {
        private const string Magic = "IXLAZA-CAMPAIGN-1";
        /// <summary>
        /// 16 MiB (16,777,216 bytes), compared with the encoded bytes on write and with the file
        /// length on read.
        /// </summary>
        private const int MaximumBytes = 16*1024*1024;

        internal static string Digest(string value)
        {
            using(SHA256 sha=SHA256.Create())
            {
                // Gives 64 lowercase hex characters, the same form Write stores on the third line.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();
            }
        }
        internal static string Read(string path,string compatibility,out bool recovered)
        {
            recovered=false;
            // NotSupportedException is not caught, so a version mismatch fails at once without
            // trying the backup.
            try{return ReadOne(path,compatibility);}catch(InvalidDataException){}catch(IOException){}
            if(!File.Exists(path+".bak"))throw new InvalidDataException("The campaign checkpoint is damaged. Start a new run to replace it.");
            string payload=ReadOne(path+".bak",compatibility);
            recovered=true;
            return payload;
        }
        private static string ReadOne(string path,string compatibility)
        {
            if(new FileInfo(path).Length>MaximumBytes)throw new InvalidDataException("Campaign checkpoint exceeds its size limit.");
            using(StreamReader reader=new StreamReader(path,Encoding.UTF8,true))
            {
                string first=reader.ReadLine();
                // A header with the known prefix but another suffix is a version problem; any
                // other header is an unknown format.
                if(first!=Magic && first!=null && first.StartsWith("IXLAZA-CAMPAIGN-",StringComparison.Ordinal))
                    throw new NotSupportedException("This checkpoint needs a different Ixlaza save version. Start a new run to replace it.");
                if(first!=Magic)throw new InvalidDataException("Unknown campaign checkpoint format.");
                string version=reader.ReadLine();
                string expected=reader.ReadLine();
                // The checksum covers only the text after the third line; the header lines are
                // checked separately. It is checked first, so a truncated or damaged file reads as
                // damage and not as another campaign version.
                string payload=reader.ReadToEnd();
                if(expected!=Digest(payload))throw new InvalidDataException("Campaign checkpoint checksum does not match.");
                if(version!=compatibility)
                    throw new NotSupportedException("This checkpoint needs its original game/mod campaign version. Start a new run to replace it.");
                return payload;
            }
        }
        internal static void Write(string path,string compatibility,string payload)
        {
            // The payload may itself contain newlines, because ReadOne reads it with ReadToEnd
            // after the three header lines.
            string data=Magic+"\n"+compatibility+"\n"+Digest(payload)+"\n"+payload;
            byte[] bytes=Encoding.UTF8.GetBytes(data);
            if(bytes.Length>MaximumBytes)throw new InvalidDataException("Campaign checkpoint exceeds its size limit.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary=path+".tmp";
            using(FileStream stream=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None))
            {
                stream.Write(bytes,0,bytes.Length);
                // Flushing to disk before the swap keeps a half-written temporary file from
                // replacing a good checkpoint.
                stream.Flush(true);
            }
            // The first save has no file to replace, so it uses Move and creates no .bak yet.
            if(File.Exists(path))File.Replace(temporary,path,path+".bak");else File.Move(temporary,path);
        }
    }
}
