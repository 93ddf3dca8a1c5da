/*
 * Delegate signatures for plain notifications, exceptions and XML elements; each one receives the
 * sender first.
 */
using System;
using System.Xml;
using System.Runtime.CompilerServices;

using jabber;

namespace jabber.protocol
{
	public delegate void NotifyEventHandler(object sender);
	public delegate void ExceptionEventHandler(object sender, Exception ex);
	public delegate void XmlElementHandler(object sender, XmlElement rp);
}
