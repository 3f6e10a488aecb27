using System;
using System.Security.Cryptography;
using System.Text;

namespace Weltezo.UsbExpert
{
	/// <summary>
	/// Issues 59-byte challenge tokens and checks a one-byte reply against the embedded bootblok
	/// resource. Lives counts how many tokens can still be issued before a valid reply restores the
	/// count.
	/// </summary>
	public class Encryption
	{
		#region public Functions

		public enum ValidationResults
		{
			None, Valid, Invalid
		};


		public int		Lives
		{
			get { return _Lives;}
		}

		public int		MaxLives
		{
			get { return _MaxLives;}
		}

		/// <summary>
		/// While lives remain, Valid resets Lives to MaxLives and Invalid returns false. None, a
		/// token that failed its own check, returns true and leaves Lives unchanged. Once Lives is
		/// 0 this returns true without validating.
		/// </summary>
		public bool ValidateLives(byte Key)
		{
			if (_Lives > 0)
			{
				ValidationResults Result = Validate(Key);

				switch (Result)
				{
					case ValidationResults.Valid:
						_Lives = MaxLives;
						break;
					case ValidationResults.Invalid:
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Random.Next excludes its upper bound, so the result is 24 to 95.
		/// </summary>
		public int NewTimeInterval()
		{
			return _randomBytes.Next(24,96); 
		}

		/// <summary>
		/// Every byte is random except byte 17. It is set so that Token[17] + Token[29] equals the
		/// data byte at the validation offset.
		/// </summary>
		public void GenerateToken(out byte[] Token)
		{
			Token = new byte[59];

			// Put random data in the array
			using (RNGCryptoServiceProvider tokenRandom = new RNGCryptoServiceProvider())
				tokenRandom.GetBytes(Token);

			// Get the offset and data
			byte Data = GetDataAtOffset(ValidationOffsetFromToken(Token));

			// If Token[29] is larger than the data byte, no byte 17 can make the sum fit. The
			// token then stays unmarked, Lives is not decremented, and Validate will return None
			// for it.
			if (Token[29] <= Data) // Make sure the token is valid
			{
				// add in the value
				Token[17] = (byte)(Data - Token[29]);

				// Decrement the lives
				_Lives--;	
			}

			// Save the token for validation
			_currentToken = Token;

		}

		// Validate the last issued token
		public ValidationResults Validate(byte Key)
		{
			// Only the most recent token is checked, so generating a new one replaces the pending
			// challenge.
			if (_currentToken == null)
				throw new ApplicationException("A token must be generated before you call this function.");

			// get the offset
			int TotalOffset = DataOffsetFromToken(_currentToken);

			if (TotalOffset == -1)
				return ValidationResults.None;

			// Get the value
			if (GetDataAtOffset(TotalOffset) == Key)
				return ValidationResults.Valid;

			return ValidationResults.Invalid;

		} // end of Validate

		#endregion

		#region private functions


		// Get the data offset from a token
		// Returns -1 for invalid token, 0 for no data.
		private int DataOffsetFromToken(byte[] Token)
		{
			int Base = 0;
			int Validate =0;

			if (Token.Length != 59)
				return 0;		// invalie token

			Base = BaseOffsetFromToken(Token);
			Validate = ValidationOffsetFromToken(Token);

			// The sum is an int and does not wrap, so 10 + 20 must match a data byte of 30
			// exactly.
			if (Token[17] + Token[29] != GetDataAtOffset(Validate))
				return -1; // Invalid toke

			// calculate the total offset
			Base += 512;
			

			// The reply offset is 512 past the base, plus one when bit 7 of byte 57 is clear. For
			// example, base 6 with that bit clear gives 519.
			if ((Token[57] & 0x80) == 0) // up down offset
				Base ++;

			return Base;
		}

		// Get the offset of the data
		private int BaseOffsetFromToken(byte[] Token)
		{
			// Eight bits taken from fixed token positions build a value from 0 to 255, which is
			// then doubled to an even 0 to 510. Byte 15 counts when its bit is clear. For example,
			// only the 128 and 1 bits set gives 129, which becomes 258.
			int TokenOffset = 0;
			

			if (Token.Length != 59)
				return 0;		// invalie token

			if ((Token[24] & 0x08) != 0)
				TokenOffset = TokenOffset + (int)(128);
				
			

			if ((Token[5] & 0x01) != 0)
				TokenOffset = TokenOffset + (int)(64);
			
			

			if ((Token[29] & 0x10) != 0)
				TokenOffset = TokenOffset + (int)(32);
				
			

			if ((Token[41] & 0x04)!=0)
				TokenOffset = TokenOffset + (int)(16);
			

			if ((Token[15] & 0x02) == 0)
				TokenOffset = TokenOffset + (int)(8);
			

			if ((Token[20] & 0x40)!=0)
				TokenOffset = TokenOffset + (int)(4);
			

			if ((Token[11] & 0x20)!=0)
				TokenOffset = TokenOffset + (int)(2);
			

			if ((Token[57] & 0x20) != 0)
				TokenOffset ++;

			// calculate the total offset
			TokenOffset = TokenOffset << 1;

			return TokenOffset;

		}



		private int ValidationOffsetFromToken(byte[] Token)
		{
			int TotalOffset = 0;

			if (Token.Length != 59)
				return 0;		// invalie token

			TotalOffset = BaseOffsetFromToken(Token);

			// The validation offset is the even base or its odd neighbour, base + 1.
			if ((Token[13] & 0x04) != 0)
				TotalOffset ++;

			return TotalOffset;
		}

		private byte GetDataAtOffset(int Offset)
		{
			byte[] resource = UsbExpert.UsbExpertResources.bootblok;

			// Offsets past the end of the resource read as 0.
			if (Offset < resource.Length)
				return resource[Offset];

			return 0;
		}
		#endregion

		#region private variables

		private byte[] _currentToken;
		private Random  _randomBytes = new Random();
		private int _Lives = 4;
		private bool _Succeeded = true;
		private int _MaxLives = 4;

		#endregion	
	}
}
