/*
 * Builds the backup pipeline in order: system filters, then the delete policy, then the buffer, so
 * filtered or dropped changes never reach the queue.
 */
using System;
using Telmeria.Hubic.Sync.Miscellaneous;

namespace Telmeria.Hubic.Sync.AI
{
	internal class BackupPipeline
	{
		internal readonly ElementPipeline _pipeline;

		public BackupPipeline(ChangeBuffer buffer, IObserver<CoreMessage> messageDispatcher)
		{
			this._pipeline = new ElementPipeline();
			this._pipeline.AddElement(new FilterHandler(HubicApiProducer.SystemFilters));
			this._pipeline.AddElement(new BackupDeleteHandler(messageDispatcher));
			this._pipeline.AddElement(buffer);
		}
	}
}
