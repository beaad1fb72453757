/*
 * Declares a named, identified list of nodes, with adding, removal by ID, counting, value totals
 * and XML output.
 */
using System.Collections.Generic;

namespace Core
{
	public interface IBucket
	{
		string Name { get; set; }
		string ID { get; set; }
		List<INode> Items { get; set; }
		string ToXml ();
		void AddItem (INode item);
		void removeItem (string ID);
		float TotalValue (INode node);
		float TotalValue ();
		int Count ();
	}
}
