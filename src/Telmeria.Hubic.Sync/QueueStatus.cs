/*
 * Two immutable value types: a snapshot of queue counts and byte totals, and a Change paired with
 * an observable stream of Progress values.
 */
using System;
using Telmeria.Hubic.Interface;
using System.Reactive.Linq;
using System.Reactive.Subjects;
namespace Telmeria.Hubic.Sync
{
	public struct QueueStatus{
		public readonly int 	QueuedUploads;
		public readonly int 	QueuedDownloads;
		public readonly int 	QueuedMisc;
		public readonly long 	QueuedBytesToUpload;
		public readonly long 	QueuedBytesToDownload;
		/// <summary>
		/// The upload byte total comes before the download byte total, even though the body assigns
		/// them in the other order.
		/// </summary>
		public QueueStatus(int queuedUploads,int queuedDownloads,int queuedMisc,long queuedBytesToUpload,long queuedBytesToDownload){
			QueuedUploads=queuedUploads;
			QueuedDownloads=queuedDownloads;
			QueuedMisc=queuedMisc;
			QueuedBytesToDownload=queuedBytesToDownload;
			QueuedBytesToUpload=queuedBytesToUpload;
		}
	}

	public struct Operation{
		public readonly Change							Target;
		public readonly IObservable<Progress>			ProgressObservable;

		/// <summary>
		/// A default(Operation) has a null ProgressObservable, so check it before subscribing.
		/// </summary>
		public Operation(Change target,IObservable<Progress>progressObservable){
			Target=target;
			ProgressObservable=progressObservable;
		}
	}
}
