/*
 * Declares a viewer that has an identifier and can be closed asynchronously.
 */
using System.Threading.Tasks;

namespace ValroVan
{
	public interface IViewer
	{
		string ViewerIdentifier { get; }
		Task CloseViewer();
	}
}
