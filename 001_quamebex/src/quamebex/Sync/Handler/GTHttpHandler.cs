/*
 * A read-only handler that treats paths as URLs and fetches files over HTTP. Every write or delete
 * operation throws NotSupportedException, and DirExists always reports false.
 */
namespace quamebex.Sync.Handler
{
	using Enums;
	using System.Net.Http;
	using System.Threading;
	using Worker;

	public class GTHttpHandler : GTAbstractHandler
	{
		/// <summary>
		/// Limits concurrent GetFileReader calls to 10.
		/// </summary>
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim( 10 );

		public GTHttpHandler( IGTSyncWorker worker ) : base( worker ) { }

		public override bool DirExists( string path ) => false;

		// The web server is only ever a sync source; GTSyncJob writes through the file system
		// handler, so nothing is written here.
		public override void CreateDirectory( string path ) => throw new System.NotSupportedException();

		public override void MoveDirectory( string oldPath, string newPath ) => throw new System.NotSupportedException();

		public override void DeleteFile( string path ) => throw new System.NotSupportedException();

		public override void DeleteFolder( string folder, bool recursive = false ) => throw new System.NotSupportedException();

		public override void SetTimeAndSecurityContext( string destinationFile, GTFileInfo key ) => throw new System.NotSupportedException();

		public override void WriteFile( System.IO.Stream reader, string destination ) => throw new System.NotSupportedException();

		public override System.IO.Stream GetFileReader( string file )
		{
			try
			{
				// The slot is released once the response stream has been returned, not after it
				// has been read, so only the request setup is limited.
				_semaphore.Wait();
				HttpClientHandler handler = new HttpClientHandler();

				handler.ServerCertificateCustomValidationCallback += ( _, _, _, sslPolicyErrors ) =>
				{
					// Accepts a certificate only when there are no policy errors; otherwise it
					// logs the reason and rejects the certificate, which makes the request throw.
					if ( sslPolicyErrors == System.Net.Security.SslPolicyErrors.None )
					{
						return true;
					}

					Logger.Error( "Certificate Error! Because {0}", sslPolicyErrors );
					return false;
				};

				HttpClient client = new HttpClient( handler );
				// Asks the server to close the connection after this response.
				client.DefaultRequestHeaders.ConnectionClose = true;
				// Result blocks the calling thread until the stream is ready; failures surface
				// wrapped in an AggregateException.
				return client.GetStreamAsync( file ).Result;
			}
			finally
			{
				_semaphore.Release();
			}
		}
	}
}
