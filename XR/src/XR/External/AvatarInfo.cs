using UnityEngine;
using XR.Utility;

namespace XR.External
{
	/// <summary>
	/// Avatar info received from the server.
	/// These are lists of properties, losely separated by commas.
	/// They can be used to configure an AvatarInstance using various helper methods.
	/// </summary>
	public class AvatarInfo
	{
		public string Avatar;
		public string Colour;

		/// <summary>
		/// The colour which the avatar should be.  Set in the CommandServer.
		/// </summary>
		public Color AvatarColour
		{
			get
			{
				// Clear is the not-yet-parsed marker, so a colour string that parses to clear or
				// fails to parse is parsed again on every read.
				if (_colour == Color.clear)
				{
					ColorUtility.TryParseHtmlString(Colour, out _colour);
				}
				return _colour;
			}
		}

		private Color _colour = Color.clear;

		/// <summary>
		///  Update to parse properties with into a sane class for interpretation.
		/// </summary>
		public XRServer.AvatarGender Gender
		{
            get
	        {
		        if (!string.IsNullOrEmpty(Avatar))
		        {
					// Avatar is a comma-separated list read through ValueForKey, and it is split
					// again on every property read.
					var strings = Avatar.Split(',');
			        var value = strings.ValueForKey("Gender");
			        if (!string.IsNullOrEmpty(value))
			        {
						// Parsed ignoring case; an unknown value gives Neutral instead of throwing.
						if (System.Enum.TryParse(value, true, out XRServer.AvatarGender gender))
						{
							return gender;
						}
			        }
		        }
		        return XRServer.AvatarGender.Neutral;
	        }
		}

		public XRServer.AvatarBody Body
		{
			get
			{
				// Body and Head are independent flags; "Body" maps to Torso, and a missing or
				// false key leaves its flag clear.
				XRServer.AvatarBody result = XRServer.AvatarBody.None;

				if (!string.IsNullOrEmpty(Avatar))
				{
					var strings = Avatar.Split(',');
					string value;
					bool isShown;

					if (!string.IsNullOrEmpty(value = strings.ValueForKey("Head")) && bool.TryParse(value, out isShown) && isShown)
					{
						result |= XRServer.AvatarBody.Head;
					}

					if (!string.IsNullOrEmpty(value = strings.ValueForKey("Body")) && bool.TryParse(value, out isShown) && isShown)
					{
						result |= XRServer.AvatarBody.Torso;
					}
				}

				return result;
			}
		}

		public XRServer.AvatarEyewear Eyewear
		{
			get
			{
				if (!string.IsNullOrEmpty(Avatar))
				{
					var strings = Avatar.Split(',');
					var value = strings.ValueForKey("Eyewear");
					if (!string.IsNullOrEmpty(value))
					{
						// Parsed ignoring case; an unknown value gives None instead of throwing.
						if (!System.Enum.TryParse(value, true, out XRServer.AvatarEyewear result))
						{
							return XRServer.AvatarEyewear.None;
						}
						return result;
					}
				}

				return XRServer.AvatarEyewear.None;
			}
		}

		public XRServer.AvatarHeadwear Headwear
		{
			get
			{
				if (!string.IsNullOrEmpty(Avatar))
				{
					var strings = Avatar.Split(',');
					var value = strings.ValueForKey("Headwear");
					if (!string.IsNullOrEmpty(value))
					{
						// Parsed ignoring case; an unknown value gives None instead of throwing.
						if (System.Enum.TryParse(value, true, out XRServer.AvatarHeadwear headwear))
						{
							return headwear;
						}
					}
				}

				return XRServer.AvatarHeadwear.None;
			}
		}
	}
}
