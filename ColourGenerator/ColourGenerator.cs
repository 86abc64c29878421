using System;
using System.Drawing;

namespace ColourGenerator
{
	/// <summary>
	/// Gives the shades that a place's tiles and forms paint with, all derived from one base
	/// colour: a dark shade for buttons and text on the base, a greyed away colour and a light
	/// presence colour.
	/// </summary>
	public class ColourGenerator
	{
		private static Random random = new Random();

		private Color baseColour;

		/// <summary>
		/// Picks a random, fairly light base colour.
		/// </summary>
		public ColourGenerator()
			: this(Color.FromArgb(random.Next(100, 256), random.Next(100, 256), random.Next(100, 256)))
		{
		}

		public ColourGenerator(Color baseColour)
		{
			this.baseColour = baseColour;
		}

		public Color BaseColour
		{
			get { return baseColour; }
		}

		public Color DarkColour
		{
			get { return Blend(Color.Black, 0.5); }
		}

		public Color AwayColour
		{
			get
			{
				int grey = (baseColour.R + baseColour.G + baseColour.B) / 3;
				return Blend(Color.FromArgb(grey, grey, grey), 0.7);
			}
		}

		public Color PresenceColour
		{
			get { return Blend(Color.White, 0.5); }
		}

		/// <summary>
		/// Mixes the base colour with another; share is the other colour's part, from 0 to 1.
		/// </summary>
		private Color Blend(Color other, double share)
		{
			return Color.FromArgb(
				(int)(baseColour.R + (other.R - baseColour.R) * share),
				(int)(baseColour.G + (other.G - baseColour.G) * share),
				(int)(baseColour.B + (other.B - baseColour.B) * share));
		}
	}
}
