/*
 * Collects preset styles for dialog boxes and plain text as static readonly fields, created before
 * first access, so every reader of a field shares one instance and only the reference is fixed.
 */
using static KVideo;
using System;
using static UserLib;

	public class Styles
	{
		#region Old Select Box

		/// <summary>
		/// Same numbers as SmSelectBoxAttributes, but yellow and white on gray with a null sixth
		/// argument.
		/// </summary>
		public static readonly BoxAttributes SmSelectBoxAttributesOld = new BoxAttributes
		(
			35,
			12,
			new TextAttribute(Color16.LtYellow, Color16.Gray),
			1,
			new TextAttribute(Color16.White, Color16.Gray),
			null
		);

		#endregion

		#region Select Box

		/// <summary>
		/// The only style here whose sixth argument is not null, a light yellow on cyan attribute.
		/// </summary>
		public static readonly BoxAttributes SmSelectBoxAttributes = new BoxAttributes
		(
			35,
			12,
			new TextAttribute(Color16.Black, Color16.Cyan),
			1,
			new TextAttribute(Color16.White, Color16.Cyan),
			new TextAttribute(Color16.LtYellow, Color16.Cyan)
		);

		/// <summary>
		/// Uses the colours of SmSelectBoxAttributesOld with larger first numbers, 69 and 20
		/// instead of 35 and 12.
		/// </summary>
		public static readonly BoxAttributes LgSelectBoxAttributes = new BoxAttributes
		(
			69,
			20,
			new TextAttribute(Color16.LtYellow, Color16.Gray),
			1,
			new TextAttribute(Color16.White, Color16.Gray),
			null
		);

		#endregion

		#region Info Box

		public static readonly BoxAttributes InfoBoxAttributes = new BoxAttributes
		(
			50,
			12,
			new TextAttribute(Color16.Black, Color16.Cyan),
			2,
			new TextAttribute(Color16.White, Color16.Cyan),
			null
		);

		#endregion

		#region Help Box

		/// <summary>
		/// Passes a seventh argument, false, as do SapphireStatsBoxAttributes and
		/// BBSLineStatusBoxAttributes; the other styles leave it out.
		/// </summary>
		public static readonly BoxAttributes HelpBoxAttributes = new BoxAttributes
		(
			80,
			24,
			new TextAttribute(Color16.Black, Color16.Gray),
			1,
			new TextAttribute(Color16.White, Color16.Gray),
			null,
			false
		);

		#endregion

		#region Sapphire Stats Box

		public static readonly BoxAttributes SapphireStatsBoxAttributes = new BoxAttributes
		(
			23,
			10,
			new TextAttribute(Color16.White, Color16.Blue),
			2,
			new TextAttribute(Color16.Black, Color16.Blue),
			null,
			false
		);

		#endregion

		#region Confirm Box

		public static readonly BoxAttributes ConfirmBoxAttributes = new BoxAttributes
		(
			50,
			7,
			new TextAttribute(Color16.Black, Color16.Gray),
			1,
			new TextAttribute(Color16.White, Color16.Gray),
			null
		);

		#endregion

		#region BBS Line Status Box

		/// <summary>
		/// The only style with ten arguments: after false it adds null and the values 20 and 10.
		/// </summary>
		public static readonly BoxAttributes BBSLineStatusBoxAttributes = new BoxAttributes
		(
			40,
			5,
			new TextAttribute(Color16.White, Color16.Blue),
			2,
			new TextAttribute(Color16.White, Color16.Blue),
			null,
			false,
			null,
			20,
			10
		);

		#endregion

		#region Input Box

		public static readonly BoxAttributes InputBoxAttributes = new BoxAttributes
		(
			50,
			9,
			new TextAttribute(Color16.Black, Color16.Cyan),
			2,
			new TextAttribute(Color16.White, Color16.Cyan),
			null
		);

		#endregion

		#region Progress Box

		public static readonly BoxAttributes ProgressBoxAttributes = new BoxAttributes
		(
			50,
			7,
			new TextAttribute(Color16.Black, Color16.Gray),
			2,
			new TextAttribute(Color16.White, Color16.Gray),
			null
		);

		#endregion

		#region Palette Box

		/// <summary>
		/// Shares LgSelectBoxAttributes' colours and first number, 69, with 17 instead of 20 as its
		/// second.
		/// </summary>
		public static readonly BoxAttributes PaletteBoxAttributes = new BoxAttributes
		(
			69,
			17,
			new TextAttribute(Color16.LtYellow, Color16.Gray),
			1,
			new TextAttribute(Color16.White, Color16.Gray),
			null
		);

		#endregion

		#region Character Selection Box

		public static readonly BoxAttributes CharacterBoxAttributes = new BoxAttributes
		(
			54,
			20,
			new TextAttribute(Color16.LtYellow, Color16.Gray),
			1,
			new TextAttribute(Color16.White, Color16.Gray),
			null
		);

		#endregion

		#region Normal Text

		/// <summary>
		/// A bare text attribute rather than a box style, white on black.
		/// </summary>
		public static readonly TextAttribute WhiteBlackTextAttributes = new TextAttribute
		(
			Color16.White,
			Color16.Black
		);

		#endregion
	}
