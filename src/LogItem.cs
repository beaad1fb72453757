/*
 * Records one logged entry: a node id, a referrer id and the time it was logged. The empty
 * constructor lets serializers build it.
 */
using System;

namespace Core
{
	[Serializable]
	public class LogItem
	{
		public LogItem()
		{
		}

		public LogItem(string nodeId, string refererId, DateTime dateLogged)
		{
			this.NodeId = nodeId;
			this.RefererId = refererId;
			this.DateLogged = dateLogged;
		}

		public string NodeId { get; set; }

		public string RefererId { get; set; }

		public DateTime DateLogged { get; set; }
	}
}
