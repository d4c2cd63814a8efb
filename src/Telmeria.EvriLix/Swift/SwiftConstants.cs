/*
 * Holds fixed values for the Swift storage code: listing, deletion batch and transfer chunk sizes,
 * large-object segment limits, content types, and the names of Swift headers and metadata
 * prefixes.
 */
using System;
using Telmeria.Utility;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using Telmeria.Hubic.Interface.Exceptions;
using Telmeria.Hubic.Interface;

namespace Telmeria.EvriLix.Swift
{
	internal class SwiftConstants
	{
		internal const int TOKEN_EXPIRED_RETRIES = 5;
		internal const int LIST_COUNT_PER_CALL = 10000;
		internal const int BULK_DELETE_BATCH_SIZE = 100;
		internal const int CHUNK_SIZE = 32768;
		internal const long MAX_SEGMENT_SIZE = 5368709120;	// 5Go
		internal const int MAX_CONTAINER_NAME_CHARS = 150;
		internal const int MAX_CONTAINER_NAME_BYTES = 200;
		/// <summary>
		/// Unlike the const values around it, this field and the two below are plain static fields
		/// and can be reassigned at run time. With the defaults, one static large object reaches
		/// MAX_SEGMENTS_PER_SLO at 1000 × 104857600 = 104857600000 bytes.
		/// </summary>
		internal static long DEFAULT_SEGMENT_SIZE = 104857600; // Default chunking by 100Mo
		internal static long MIN_BACKUP_SEGMENT_SIZE = 4194304; // Min chunking size for backups is 4Mo
		internal static int MAX_SEGMENTS_PER_SLO = 1000; // Max segments for each large object is 1000
		internal const string FOLDER_TYPE = "application/directory";
		internal const string FILE_TYPE = "application/octet-stream";
		internal const string SEGMENT_SUFFIX = "_segments";
		internal const string VERSION_SUFFIX = "_versions";
		/// <summary>
		/// In Swift, a metadata key K is sent as X-Object-Meta-K on objects and X-Container-Meta-K
		/// on containers.
		/// </summary>
		internal const string OBJECT_META = "X-Object-Meta-";
		internal const string CONTAINER_META = "X-Container-Meta-";
		internal const string HEADER_TOKEN = "X-Auth-Token";
		/// <summary>
		/// In Swift, X-Object-Manifest names the segment prefix of a dynamic large object, while
		/// X-Static-Large-Object marks a static large object manifest.
		/// </summary>
		internal const string HEADER_MANIFEST = "X-Object-Manifest";
		internal const string HEADER_IS_SLO = "X-Static-Large-Object";
		internal const string HEADER_CONTENT_LENGTH = "Content-Length";
		internal const string HEADER_CONTENT_TYPE = "Content-Type";
		internal const string HEADER_ACCEPT = "Accept";
		internal const string HEADER_ETAG = "Etag";
		internal const string HEADER_LAST_MODIFIED = "Last-Modified";
		internal const string HEADER_COPY_FROM = "X-Copy-From";
		internal const string HEADER_BYTES_USED = "X-Container-Bytes-Used";
		internal const string HEADER_OBJECT_COUNT = "X-Container-Object-Count";
		internal const string HEADER_CONTAINER_COUNT = "X-Account-Container-Count";
		internal const string HEADER_QUOTA = "X-Account-Meta-Quota";
		internal const string HEADER_USED = "X-Account-Bytes-Used";
		internal const string HEADER_VERSION_LOCATION = "X-Versions-Location";
		internal const string HEADER_UNIQUE_ID = "X-Trans-Id";
		internal const string HEADER_LEGACY_CREATING = "x-object-meta-hubiccreating";
		internal const string HEADER_LEGACY_DELETING = "x-object-meta-hubicdeleting";
		internal const string TYPE_UPLOADING = "hubic/uploading";
		internal const string TYPE_DELETING = "hubic/deleting";
		internal const string TYPE_DELETED = "hubic/deleted";
		internal const string TYPE_MOVING = "hubic/moving";
		internal const string META_MOVETO = "Hubic-Moveto";
		/// <summary>
		/// Seven days, given as days, hours, minutes and seconds.
		/// </summary>
		internal static readonly TimeSpan FILE_CREATETAG_TIMEOUT = new TimeSpan(7, 0, 0, 0);
		/// <summary>
		/// The Unix epoch, with its kind set to UTC.
		/// </summary>
		internal static readonly DateTime EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	}
}
