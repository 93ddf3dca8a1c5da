/*
 * Contract for types that expose an array of Element through a get-only property.
 */
using jabber;
using jabber.protocol;

namespace jabber.protocol
{
	public interface IElementHolder
	{
		Element[] Elements
		{
			get;
		}
	}
}
