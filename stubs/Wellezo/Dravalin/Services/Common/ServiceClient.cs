// Stand-in for the maker's common service client (IServiceClient and a plain settable implementation): only
// whether a user is signed in is read.
namespace Wellezo.Dravalin.Services.Common
{
	public interface IServiceClient
	{
		bool HasUserAuth { get; }
	}

	public class ServiceClient : IServiceClient
	{
		public ServiceClient()
		{
			HasUserAuth = true;
		}

		public bool HasUserAuth { get; set; }
	}
}
