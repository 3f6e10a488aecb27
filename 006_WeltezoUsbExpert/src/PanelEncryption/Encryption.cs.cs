using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Security.Cryptography;

namespace Weltezo.UsbExpert.PanelEncryption
{
    /// <summary>
    /// The Encrpytion class provides functions for generating challenges
    /// and validating responses on the PC side of the encrpted transport.
    /// </summary>
    class Encryption
    {
        public enum ValidationResults
        {
            None,
            Valid,
            Invalid
        }

        /// <summary>
        /// Challenges of any other length make the code helpers return 0 rather than a real code.
        /// </summary>
        private const int EncryptionKeyLength = 60;

        private byte[] _Token;
        private Random _RandomGenerator;

        private int _LivesPerReboot;
        private int _MaxLives;

        private readonly EncryptionKey _Key; //The encryption key to use when generating the random numbers

        /// <summary>
        /// Encryption class - generate a reference random number and validate the response
        /// </summary>
        /// <param name="key">The encryption key</param>
        public Encryption(EncryptionKey key)
        {
            _RandomGenerator = new Random();
            // Lives count the failed challenges allowed; a valid response resets them to MaxLives.
            _LivesPerReboot = 4;
            _MaxLives = 4;
            _Key = key;
        }

        /// <summary>
        /// Access the encrpytion key for the validator class
        /// </summary>
        public EncryptionKey Key
        {
            get
            {
                return _Key;
            }
        }

        private string _Description;
        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                _Description = value;
            }
        }

        public int Lives
        {
            get
            {
                return _LivesPerReboot;
            }
        }

        public int MaxLives
        {
            get
            {
                return _MaxLives;
            }
        }

        /// <summary>
        /// Validate the returned key code and the pid and set the pid if valid and return true if ok to continue
        /// </summary>
        /// <param name="key"></param>
        /// <param name="pid"></param>
        /// <returns></returns>
        public bool ValidateLives(byte key, UInt16 pid)
        {
            // With no lives left, this returns true without validating the key at all.
            if (_LivesPerReboot > 0)
            {
                // A None result (bad checksum in the stored token) falls through and also returns
                // true without resetting lives.
                switch (Validate(key))
                {
                    case ValidationResults.Valid:
                        // Only a mismatched pid fails here; a pid check that is turned off returns
                        // None and is accepted.
                        if (ValidatePid(Key.Pid, pid) == ValidationResults.Invalid)
                            return false;
                        
                        _LivesPerReboot = MaxLives;
                    break;

                    case ValidationResults.Invalid:
                        return false;
                }
            }

            return true;
            
        }

        /// <summary>
        /// Generate a random time interval for the new random key code checks
        /// </summary>
        public int NewTimeInterval()
        {
            // The upper bound is exclusive, so the result lies between 24 and 95.
            return _RandomGenerator.Next(24, 96);
        }
        
        /// <summary>
        /// Generate a random tocken to send to check the key
        /// </summary>
        /// <param name="token">The generated random number</param>
        public void GenerateToken(out byte[] token)
        {
            token = new byte[60];

            //Generate a random array of bytes
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
                generator.GetBytes(token);

            //Generate the key check and code it into x10 so that x10 and x11 add up to it
            byte keyCheck;
            // The checksum code is the doubled multiple plus the x9 bit, so it ranges from 0 to
            // 511.
            int code = CodeFromCheckSum(token);

            keyCheck = CheckKey(code);
            // x10 is set only when x11 is not above the check byte, so that x10 + x11 equals it
            // with no byte overflow. Example: check 200 and x11 50 give x10 150.
            if (token[Key.x11] <= keyCheck)
            {
                token[Key.x10] = (byte)(keyCheck - token[Key.x11]);
                // Each token that carries a valid checksum uses up one life until a valid response
                // restores them.
                _LivesPerReboot--;
            }

            // Validate and ValidatePid use this stored token, so GenerateToken must run before
            // them.
            _Token = token;   //Assign the token to the internal store
        }
        
        /// <summary>
        /// Validate the encrpytion key from the device
        /// </summary>
        /// <param name="key"></param>
        public ValidationResults Validate(byte key)
        {
            ValidationResults returnValue = ValidationResults.Invalid;
            //The first stage is to calculate the code, to do this we need to generate addresses from the random number
            if(_Token == null)
                throw new ApplicationException("Encryption token is null, nothing to validate");
            
            int code = CodeFromToken(_Token);

            // -1 means the token's x10 + x11 do not match its checksum, for example when x11 was
            // above the check byte and x10 stayed random.
            if (code == -1)
            {
                returnValue = ValidationResults.None;
            }
            else if (CheckKey(code) == key)
            {
                returnValue = ValidationResults.Valid;
            }
            else
            {
                returnValue = ValidationResults.Invalid;
            }

            return returnValue;
        }

        public ValidationResults ValidatePid(UInt16 expected, UInt16 value)
        {
            if (expected == 0)
            {
                //Pid validation is turned off
                return ValidationResults.None;
            }

            // The low byte of expected is compared with the high byte of value and the high byte
            // of expected with the low byte of value, each masked by m13/m14 and a token byte.
            byte expectedLsb = (byte)((expected >> 8) ^ Key.m13 ^ _Token[Key.x13]);
            byte expectedMsb = (byte)((expected & 0xFF) ^ Key.m14 ^ _Token[Key.x14]);

            byte checkMsb = (byte)(value >> 8);
            byte checkLsb = (byte)(value & 0xFF);

            if (checkMsb == expectedMsb && checkLsb == expectedLsb)
            {
                //Pid validation is OK
                return ValidationResults.Valid;
            }
            else
            {
                //Invalid pid code
                return ValidationResults.Invalid;
            }
        }
        
        /// <summary>
        /// Generate a code from the token sent
        /// </summary>
        /// <param name="challenge"></param>
        /// <returns>The code generated from the challenge</returns>
        private int CodeFromToken(byte[] challenge)
        {
            int code = 0;

            // Any other length returns code 0 with no checksum test.
            if (challenge.Length == EncryptionKeyLength)
            {
                //Calculate the multiple and the check sum code
                code = GenerateMultiple(challenge);
                int checkSum = CodeFromCheckSum(challenge);

                //Check that the checksum is valid
                if (challenge[Key.x10] + challenge[Key.x11] != CheckKey(checkSum))
                    return -1;

                // Response codes start at 512, past the 0 to 511 range used by checksum codes, so
                // both read different bytes of the same code table. Example: multiple 10 with the
                // x12 bit clear gives 523.
                code += 512;

                if ((challenge[Key.x12] & ((byte)Key.x12B)) == 0)
                    code++;

            }
            
            return code;
        }

        private int GenerateMultiple(byte[] challange)
        {
            int result = 0;

            // The eight bits build a value from 0 to 255, which doubling turns into an even number
            // from 0 to 510; the odd slot is left for the x9 or x12 bit.
            if (challange.Length == EncryptionKeyLength)
            {
                //Generate the multiple
                if ((GetIndex(challange, Key.x1) & (byte)Key.x1B) != 0)
                    result += 128;

                if ((GetIndex(challange, Key.x2) & (byte)Key.x2B) != 0)
                    result += 64;

                if ((GetIndex(challange, Key.x3) & (byte)Key.x3B) != 0)
                    result += 32;

                if ((GetIndex(challange, Key.x4) & (byte)Key.x4B) != 0)
                    result += 16;

                // Unlike the other bits, x5 adds its weight when the bit is clear.
                if ((GetIndex(challange, Key.x5) & (byte)Key.x5B) == 0)
                    result += 8;

                if ((GetIndex(challange, Key.x6) & (byte)Key.x6B) != 0)
                    result += 4;

                if ((GetIndex(challange, Key.x7) & (byte)Key.x7B) != 0)
                    result += 2;

                if ((GetIndex(challange, Key.x8) & (byte)Key.x8B) != 0)
                    result += 1;

                //The multiple is doubled
                result *= 2;
            }

            return result;

        }

        private byte GetIndex(byte[] challenge, int index)
        {
            // A negative index reads as a zero byte, so that bit adds nothing, except x5, which
            // then always adds 8.
            if (index < 0)
                return 0;

            if (index >= challenge.Length)
                throw new IndexOutOfRangeException(string.Format("Index out of range: {0} for array of bytes", challenge.Length));

            return challenge[index];
        }

        private int CodeFromCheckSum(byte[] challenge)
        {
            int result = 0;

            if (challenge.Length == EncryptionKeyLength)
            {
                //The check sum code is the multiple plus the x9 bit
                result = GenerateMultiple(challenge);

                if ((challenge[Key.x9] & ((byte)Key.x9B)) != 0)
                    result++;
            }

            return result;
        }

        /// <summary>
        /// Generate a key check character from the code
        /// </summary>
        /// <param name="code"></param>
        /// <returns>The key character</returns>
        private byte CheckKey(int code)
        {
            //Read the code stream from the embedded resources
            Stream codeStream;

            switch (Key.CodeIndex)
            {
                case (int)CodeType.Code3:
                    // The resource chosen by CodeIndex decides which table maps codes to check
                    // bytes; token and response have to use the same key.
                    codeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Weltezo.UsbExpert.PanelEncryption.Code3.dat");
                    break;

                case (int)CodeType.Code2:
                    codeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Weltezo.UsbExpert.PanelEncryption.Code2.dat");
                    break;

                case (int)CodeType.Code1:
                    codeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Weltezo.UsbExpert.PanelEncryption.Code1.dat");
                    break;

                case (int)CodeType.Code0:
                    // Code0 reads the same resource as Code1.
                    codeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Weltezo.UsbExpert.PanelEncryption.Code1.dat");
                    break;

                default:
                    codeStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("Weltezo.UsbExpert.PanelEncryption.Code{0}.dat",Key.CodeIndex));
                    break;
            }

            if (codeStream == null)
            {
                throw new InvalidOperationException("Code Stream is not available to calculate the encrpytion key");
            }

            // A code past the end of the table yields 0 instead of throwing.
            if (code < codeStream.Length)
            {
                codeStream.Seek(code, SeekOrigin.Begin);
                return (byte)codeStream.ReadByte();
            }
            else
                return 0;
        }

        /// <summary>
        /// The xN fields are byte positions in the 60-byte token, xNB are bit masks tested at those
        /// positions, and m13/m14 mask the pid bytes. A Pid of 0 turns the pid check off.
        /// </summary>
        public struct EncryptionKey
        {
            public int x1;
            public int x2;
            public int x3;
            public int x4;
            public int x5;
            public int x6;
            public int x7;
            public int x8;

            public int x9;
            public int x10;
            public int x11;
            public int x12;
            public int x13;
            public int x14;

            public BITS x1B;
            public BITS x2B;
            public BITS x3B;
            public BITS x4B;
            public BITS x5B;
            public BITS x6B;
            public BITS x7B;
            public BITS x8B;

            public BITS x9B;
            public BITS x10B;
            public BITS x11B;
            public BITS x12B;

            public byte m13;
            public byte m14;

            //Add the code to the encryption key so that we can pick up the encryption from different files
            public int CodeIndex;

            public UInt16 Pid; 
        }
    }
}
