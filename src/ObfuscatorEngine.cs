/*
 * Hides file and folder names and scrambles the start of file contents, all keyed by a password.
 * Building the tables hashes the password with MD5 and derives two start positions that drive a
 * swap sequence, producing NumOfKey substitution tables over a 67-character alphabet. The tables
 * and the stored hash must exist before any other method runs. A name is encrypted by picking a
 * table from its length (plus the size, for files), substituting its characters, then adding a
 * 4-character checksum prefix and a ".obfu" suffix; decryption reverses this and rejects any name
 * whose checksum does not match. File contents get their leading bytes XORed with a key taken from
 * a table, so the same routine both applies and removes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace FilesObfuscator
{
    internal class ObfuscatorEngine
    {
        /// <summary>
        /// Substitution tables keyed 0 to NumOfKey-1, each one a one-to-one remapping of the
        /// BuildDictionary alphabet.
        /// </summary>
        Dictionary<int, Dictionary<char, char>> CryptTables;
        /// <summary>
        /// Number of tables built; table indexes derived from names and sizes are reduced into this
        /// range.
        /// </summary>
        int NumOfKey = 300;
        /// <summary>
        /// Number of swaps applied to each table.
        /// </summary>
        int NumOfLoop = 500;
        /// <summary>
        /// Overwritten with the alphabet size (67) by BuildDictionary; start positions are reduced
        /// below it.
        /// </summary>
        int KeyLen = 67;
        /// <summary>
        /// Default cap, 10 KB, on how many leading bytes EncryptFileData XORs.
        /// </summary>
        int DataEncriptLength = 1024 * 10;
        public string Result = "";
        /// <summary>
        /// Hex MD5 of the password, kept as the salt for StrCheckSum.
        /// </summary>
        string PasswordMD5 = "";

        public ObfuscatorEngine()
        {
        }

        public ObfuscatorEngine(string Password)
        {
            BuildCryptTables(Password);
        }

        public void BuildCryptTables(string Password)
        {
            string md5Password = GetMD5(Password);
            BuildCryptTablesMD5(md5Password);
        }

        public void BuildCryptTablesMD5(string PasswordMD5)
        {
            // The field keeps the hex hash for StrCheckSum; the next line reassigns only the
            // parameter, so the Base64 form feeds only the start-position sums below.
            this.PasswordMD5 = PasswordMD5;
            PasswordMD5 = Convert.ToBase64String(Encoding.ASCII.GetBytes(PasswordMD5));
            CryptTables = new Dictionary<int, Dictionary<char, char>>();
            KeyLen = BuildDictionary().Count;

            // Adds each character code to a running total and pulls it back below KeyLen after
            // every step by repeated subtraction, so P1 ends in 0..66.
            int MD5Sum = 1;
            for (int i = 0; i < PasswordMD5.Length; i++)
            {
                char KeyValue = PasswordMD5[i];
                MD5Sum += KeyValue;
                while (MD5Sum >= KeyLen)
                {
                    MD5Sum -= KeyLen;
                }
            }

            // A halving running average of the character codes, also kept below KeyLen, gives the
            // second start position P2.
            int MD5SumFour = 2;
            for (int i = 0; i < PasswordMD5.Length; i++)
            {
                char KeyValue = PasswordMD5[i];
                MD5SumFour = (MD5SumFour + KeyValue) / 2;
                while (MD5SumFour >= KeyLen)
                {
                    MD5SumFour -= KeyLen;
                }
            }

            int P1 = MD5Sum;
            int P2 = MD5SumFour;

            // P1 and P2 are passed by ref, so each table continues the swap sequence where the
            // previous one stopped and the tables differ from each other.
            for (int i = 0; i < NumOfKey; i++)
            {
                Dictionary<char, char> CryptDict = BuildCryptTable(ref P1, ref P2);
                CryptTables.Add(i, CryptDict);
            }
        }

        /// <summary>
        /// Takes the positions by value, so the caller's variables are left unchanged.
        /// </summary>
        public Dictionary<char, char> BuildCryptTable(int P1, int P2)
        {
            return BuildCryptTable(ref P1, ref P2);
        }

        /// <summary>
        /// Identity map over a-z, A-Z, 0-9 and . _ - + $, giving 26+26+10+5 = 67 entries; any other
        /// character passes through substitution unchanged.
        /// </summary>
        private Dictionary<char, char> BuildDictionary()
        {
            Dictionary<char, char> CryptDict = new Dictionary<char, char>();

            for (char AZ = 'a'; AZ <= 'z'; AZ++)
            {
                CryptDict.Add(AZ, AZ);
            }

            for (char AZ = 'A'; AZ <= 'Z'; AZ++)
            {
                CryptDict.Add(AZ, AZ);
            }


            for (char AZ = '0'; AZ <= '9'; AZ++)
            {
                CryptDict.Add(AZ, AZ);
            }

            CryptDict.Add('.', '.');
            CryptDict.Add('_', '_');
            CryptDict.Add('-', '-');
            CryptDict.Add('+', '+');
            CryptDict.Add('$', '$');
            KeyLen = CryptDict.Count;
            return CryptDict;
        }

        /// <summary>
        /// Starts from the identity map and swaps the values at positions P1 and P2 NumOfLoop
        /// times. Only values are exchanged, so the result stays one-to-one, which the reverse
        /// lookup in DecryptString depends on. P1 advances by 1 and P2 by 7, and each resets to 0
        /// once past the end.
        /// </summary>
        public Dictionary<char, char> BuildCryptTable(ref int P1, ref int P2)
        {
            Dictionary<char, char> CryptDict = BuildDictionary();
            for (int i = 0; i < NumOfLoop; i++)
            {
                // A fresh array snapshot gives positional access to the entries, which a
                // Dictionary does not offer.
                var TempDict = CryptDict.ToArray();
                char k1 = TempDict[P1].Key;
                char k2 = TempDict[P2].Key;
                char v1 = TempDict[P1].Value;
                char v2 = TempDict[P2].Value;
                CryptDict[k1] = v2;
                CryptDict[k2] = v1;
                P1++;
                if (P1 >= CryptDict.Count)
                {
                    P1 = 0;
                }
                P2 += 7;
                if (P2 >= CryptDict.Count)
                {
                    P2 = 0;
                }
            }

            return CryptDict;
        }

        /// <summary>
        /// Maps each character through Key and keeps unmapped ones, so the output length equals the
        /// input length; decryption relies on this to select the same table.
        /// </summary>
        public string EncryptString(string Str, Dictionary<char, char> Key)
        {
            Result = "";
            for (int i = 0; i < Str.Length; i++)
            {
                char c = Str[i];

                if (Key.ContainsKey(c))
                {
                    c = Key[c];
                }
                Result += c;
            }
            return Result;
        }

        /// <summary>
        /// Builds the inverse table; Add would throw on a repeated value, but the tables are
        /// permutations.
        /// </summary>
        public string DecryptString(string Str, Dictionary<char, char> Key)
        {
            string Result = "";
            Dictionary<char, char> KeyRev = new Dictionary<char, char>();
            foreach (var Item in Key)
            {
                KeyRev.Add(Item.Value, Item.Key);
            }

            for (int i = 0; i < Str.Length; i++)
            {
                char c = Str[i];

                if (KeyRev.ContainsKey(c))
                {
                    c = KeyRev[c];
                }
                Result += c;
            }

            return Result;
        }

        /// <summary>
        /// The table index is the name length reduced by NumOfKey while it exceeds it, so "Photos"
        /// (6 characters) uses table 6 and becomes a 15-character name: 4 checksum characters, 6
        /// substituted ones and ".obfu".
        /// </summary>
        public string EncryptFolderName(string FolderName)
        {
            StringBuilder ResFolderName = new StringBuilder();
            int Index = FolderName.Length;

            while (Index > NumOfKey)
            {
                Index -= NumOfKey;
            }

            Dictionary<char, char> CryptTable = CryptTables[Index];
            string CheckSum = StrCheckSum(FolderName);
            string Res = EncryptString(FolderName, CryptTable);

            ResFolderName.Append(CheckSum);
            ResFolderName.Append(Res);
            ResFolderName.Append(@".obfu");

            return ResFolderName.ToString();
        }

        public string DecryptFolderName(string FolderName)
        {
            // Drops the 4-character checksum and the 5-character ".obfu"; because substitution
            // keeps length, the rest selects the same table as encryption did.
            string TempFileName = FolderName.Substring(4, FolderName.Length - 9);
            int Index = TempFileName.Length;

            while (Index > NumOfKey)
            {
                Index -= NumOfKey;
            }

            Dictionary<char, char> CryptTable = CryptTables[Index];
            string Res = DecryptString(TempFileName, CryptTable);
            string CheckSum = StrCheckSum(Res);
            string TempCheckSum = FolderName.Substring(0, 4);

            // The checksum of the decoded name is salted with the password hash, so a mismatch
            // means a wrong password or a name not made here; an empty string reports it.
            if (CheckSum != TempCheckSum)
            {
                return "";
            }

            return Res;
        }

        /// <summary>
        /// A FileSize of -1 means the size is read from FI.
        /// </summary>
        public string EncryptFileName(FileInfo FI, long FileSize = -1)
        {
            if (FileSize == -1)
            {
                FileSize = FI.Length;
            }

            StringBuilder ResFileName = new StringBuilder();
            long Index = FI.Name.Length + FileSize;

            // Example: a name of 10 characters with 5000 bytes gives 5010, halved to 2505, 1252,
            // 626 and 313; 313 minus 300 leaves table 13.
            while (Index > 400)
            {
                Index /= 2;
            }

            while (Index >= NumOfKey)
            {
                Index -= NumOfKey;
            }

            int IIndex = Convert.ToInt32(Index);

            Dictionary<char, char> CryptTable = CryptTables[IIndex];
            string CheckSum = StrCheckSum(FI.Name);
            string Res = EncryptString(FI.Name, CryptTable);

            ResFileName.Append(CheckSum);
            ResFileName.Append(Res);
            ResFileName.Append(@".obfu");

            return ResFileName.ToString();
        }

        public string DecryptFileName(FileInfo FI, long FileSize = -1)
        {
            if (FileSize == -1)
            {
                FileSize = FI.Length;
            }
            string TempFileName = FI.Name.Substring(4, FI.Name.Length - 9);

            // The decoded part has the original name's length, and XOR leaves the file size
            // unchanged, so this reproduces the index EncryptFileName used.
            long Index = TempFileName.Length + FileSize;

            while (Index > 400)
            {
                Index /= 2;
            }

            while (Index >= NumOfKey)
            {
                Index -= NumOfKey;
            }

            int IIndex = Convert.ToInt32(Index);
            if (!CryptTables.ContainsKey(IIndex))
            {
                return "";
            }
            Dictionary<char, char> CryptTable = CryptTables[IIndex];
            string Res = DecryptString(TempFileName, CryptTable);
            string CheckSum = StrCheckSum(Res);
            string TempCheckSum = FI.Name.Substring(0, 4);

            if (CheckSum != TempCheckSum)
            {
                return "";
            }

            return Res;
        }

        public void EncryptFileData(FileInfo FI, int DataEncryptLen = 0)
        {
            if (DataEncryptLen == 0)
            {
                DataEncryptLen = DataEncriptLength;
            }

            string Password = BuildPassword(FI);
            int CryptLen = FI.Name.Length;

            if (DataEncryptLen == 0)
            {
                DataEncryptLen = CryptLen;
            }

            if (DataEncryptLen < CryptLen)
            {
                CryptLen = DataEncryptLen;
            }

            //Buffer for reading and writing data
            byte[] Data = new byte[CryptLen];

            using FileStream FS = File.Open(FI.FullName, FileMode.Open);
            FS.Seek(0, SeekOrigin.Begin);
            // A short file may yield fewer bytes than requested; only that count is written back.
            CryptLen = FS.Read(Data, 0, CryptLen);
            FS.Close();

            Data = BytesXOR(Data, Password);

            using FileStream rFs = File.Open(FI.FullName, FileMode.Open);
            rFs.Seek(0, SeekOrigin.Begin);
            rFs.Write(Data, 0, CryptLen);
            rFs.Close();
        }

        /// <summary>
        /// XOR with the same key undoes itself, so decryption reuses the encryption routine.
        /// </summary>
        public void DecryptFileData(FileInfo FI, int DataEncryptLen = 1024)
        {
            EncryptFileData(FI, DataEncryptLen);
        }

        public string EncryptFolder(DirectoryInfo DI)
        {
            string Result;

            // The ".obfu" extension marks a folder as already processed.
            if (DI.Extension != ".obfu")
            {
                try
                {
                    string NewName = EncryptFolderName(DI.Name);
                    DirectoryInfo DI_New = new DirectoryInfo(Path.Combine(DI.Parent.FullName, NewName));
                    Directory.Move(DI.FullName, DI_New.FullName);
                    Result = "Obfuscate: " + DI.Name;
                }
                catch (Exception)
                {
                    Result = "Folder obfuscation fault for: " + DI.Name;
                }
            }
            else
            {
                return "Already obfuscated: " + DI.Name;
            }
            return Result;
        }

        public string DecryptFolder(DirectoryInfo DI)
        {
            string Result;

            if (DI.Extension == ".obfu")
            {
                try
                {
                    string NewName = DecryptFolderName(DI.Name);
                    DirectoryInfo DI_New = new DirectoryInfo(Path.Combine(DI.Parent.FullName, NewName));
                    Directory.Move(DI.FullName, DI_New.FullName);
                    Result = "Obfuscate: " + DI.Name;
                }
                catch (Exception)
                {
                    Result = "Folder deobfuscation fault for: " + DI.Name;
                }
            }
            else
            {
                return "Is not obfuscated: " + DI.Name;
            }
            return Result;
        }

        /// <summary>
        /// Renames first and then XORs the data under the new name; an existing file with the
        /// target name is deleted.
        /// </summary>
        public string EncryptFile(FileInfo FI)
        {
            string Result;
            if (FI.Extension != ".obfu")
            {
                try
                {
                    string NewName = EncryptFileName(FI);
                    FileInfo FI_New = new FileInfo(Path.Combine(FI.DirectoryName, NewName));

                    if (File.Exists(FI_New.FullName))
                    {
                        File.Delete(FI_New.FullName);
                    }

                    File.Move(FI.FullName, FI_New.FullName);
                    EncryptFileData(FI_New);
                    Result = "Obfuscate: " + FI.Name;
                }
                catch (Exception)
                {
                    Result = "File obfuscation fault for: " + FI.Name;
                }
            }
            else
            {
                return "Already obfuscated: " + FI.Name;
            }
            return Result;
        }

        public string DecryptFile(FileInfo FI)
        {
            string Result;
            if (FI.Extension == ".obfu")
            {
                string NewName = DecryptFileName(FI);
                if (NewName != "")
                {
                    FileInfo FI_New = new FileInfo(Path.Combine(FI.DirectoryName, NewName));
                    try
                    {
                        DecryptFileData(FI);
                        if (File.Exists(FI_New.FullName))
                        {
                            File.Delete(FI_New.FullName);
                        }
                        File.Move(FI.FullName, FI_New.FullName);
                        Result = "Deobfuscate: " + NewName;
                    }
                    catch (Exception e)
                    {
                        Result = "File deobfuscation fault for: " + FI_New.Name + "(" + e.Message + ")";
                    }
                }
                else
                {
                    return "Wrong password for: " + FI.Name;
                }
            }
            else
            {
                return "Not obfuscated file: " + FI.Name;
            }
            return Result;
        }


        /// <summary>
        /// Picks a table the same way as EncryptFileName, but from the current name and size, and
        /// joins its values in enumeration order into a 67-character ASCII key.
        /// </summary>
        string BuildPassword(FileInfo FI)
        {
            long Index = FI.Name.Length + FI.Length;

            while (Index > 400)
            {
                Index /= 2;
            }

            while (Index >= NumOfKey)
            {
                Index -= NumOfKey;
            }

            int IIndex = Convert.ToInt32(Index);

            Dictionary<char, char> CryptTable = CryptTables[IIndex];
            string Res = "";
            foreach (var Item in CryptTable)
            {
                Res += Item.Value;
            }
            return Res;
        }

        /// <summary>
        /// Repeating-key XOR that changes the given array in place and returns the same array.
        /// </summary>
        public byte[] BytesXOR(byte[] Data, string CryptKey)
        {
            byte[] PasswBytes = Encoding.ASCII.GetBytes(CryptKey);

            int j = 0;
            for (int i = 0; i < Data.Length; ++i)
            {
                if (j >= PasswBytes.Length)
                {
                    j = 0;
                }
                Data[i] = (byte)(Data[i] ^ PasswBytes[j]);
                j++;
            }

            return Data;
        }

        /// <summary>
        /// Base64 of the hex MD5 of the name plus the password hash, cut to 4 characters; it
        /// depends on PasswordMD5, so the tables must be built first.
        /// </summary>
        public string StrCheckSum(string FileName)
        {
            return Base64Encode(GetMD5(FileName + PasswordMD5)).Substring(0, 4);
        }

        public string GetMD5(string Str)
        {
            using MD5 md5 = MD5.Create();
            // Yields 32 uppercase hex digits.
            return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(Str))).Replace("-", "");
        }

        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
    }
}
