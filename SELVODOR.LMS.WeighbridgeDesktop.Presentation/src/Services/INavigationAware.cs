/*
 * Defines a single awaitable callback for objects that take part in navigation.
 */
using System.Threading.Tasks;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;

public interface INavigationAware
{
	Task OnNavigatedToAsync();
}
