/*
 * Sorts a minimum and maximum choice count into a rule kind with a short English hint, and defines
 * tag objects for option groups and option items.
 */
namespace Core
{
	class OrderableOptions
	{
		public OrderableOptions ()
		{
		}

		public enum OptionChoiceType
		{ 
			mand_one_only = 1,
			opt_to_max = 2,
			mand_min_to_max = 3,
			mand_singlevalue = 4
		}

		/// <summary>
		/// Returns a two-element array holding the OptionChoiceType first and the hint second. For
		/// example, min 2 and max 5 give mand_min_to_max and " (2 to 5)". Unmatched pairs, such as
		/// a min above the max or a negative min, leave the hint empty and the type 0, which has no
		/// named value.
		/// </summary>
		public static object[] GetOptionChoiceType(int _minChoices, int _maxChoices)
		{
			string readableMinMax = string.Empty;
			OptionChoiceType choiceType = default(OptionChoiceType);
			if (_minChoices == 1 && _maxChoices == 1)
			{
				readableMinMax = " (only one option)";
				choiceType = OptionChoiceType.mand_one_only;
			}
			else if (_minChoices == 0 && _maxChoices == 0)
			{
				readableMinMax = " (optional)";
				choiceType = OptionChoiceType.opt_to_max;
			}
			else if (_minChoices == 0)
			{
				readableMinMax = " (up to " + _maxChoices.ToString() + ")";
				choiceType = OptionChoiceType.opt_to_max;
			}
			else if (_minChoices > 0 && _minChoices < _maxChoices)
			{
				readableMinMax = " (" + _minChoices.ToString () + " to " + _maxChoices.ToString() + ")";
				choiceType = OptionChoiceType.mand_min_to_max;
			}
			else if (_minChoices > 0 && _minChoices == _maxChoices)
			{
				readableMinMax = " (you must select " + _minChoices + ")";
				choiceType = OptionChoiceType.mand_singlevalue;
			}

			return new object[]{ choiceType, readableMinMax };
		}


		public class ChkOptionGroupTag
		{
			public ChkOptionGroupTag ()
			{
			}

			public INode node { get; set;}

			public OptionChoiceType choiceType { get; set;}

			public int minChoices { get; set;}

			public int maxChoices { get; set;}
		}

		public class ChkOptionItemTag
		{
			public ChkOptionItemTag()
			{
			}

			public INode node { get; set;}

			public bool isChecked { get; set; }

			public double msSinceMidnight { get; set; }
		}
	}
}
