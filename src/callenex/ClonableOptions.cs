/*
 * Holds two integer options, set to 1 and 0 by the constructor, that can be duplicated through
 * Clone.
 */
using System;

namespace callenex
{
	public partial class ClonableOptions : ICloneable
	{
		private int firstValue;
		private int secondValue;

		public object Clone()
		{
			// Both int fields are copied by value, so later changes to the copy do not affect the
			// source.
			return MemberwiseClone();
		}

		public ClonableOptions()
		{
			firstValue = 1;
			secondValue = 0;
		}

		public int FirstValue
		{
			get
			{
				return firstValue;
			}
			set
			{
				firstValue = value;
			}
		}

		public int SecondValue
		{
			get
			{
				return secondValue;
			}
			set
			{
				secondValue = value;
			}
		}
	}
}
