/*
 * Persisted form of a queued operation in the QueuedOperations table. Id is generated by the
 * database, and Priority starts at 100 unless set.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using QuasaRo.Common.Data;
using Newtonsoft.Json.Linq;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
[Table("QueuedOperations")]
public class DbQueuedOperation : IItem<int>
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int Id { get; set; }

	public QueuedOperations Operation { get; set; }

	public int Priority { get; set; } = 100;

	public DateTime? Started { get; set; }

	public string Argument { get; set; }

	public QueuedOperation ToQueuedOperation()
	{
		QueuedOperation queuedOperation = new QueuedOperation();
		queuedOperation.Id = Id;
		queuedOperation.Operation = Operation;
		queuedOperation.Started = Started;
		queuedOperation.Priority = Priority;
		// Blank Argument leaves the output's Argument null. Otherwise JObject.Parse requires a
		// JSON object and throws for malformed JSON or a top-level array.
		if (!string.IsNullOrWhiteSpace(Argument))
		{
			queuedOperation.Argument = JObject.Parse(Argument);
		}
		return queuedOperation;
	}
}
