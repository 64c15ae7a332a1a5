using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;

namespace Resto.Front.Api.WinnersPlugin;

public partial class WinnersPlugin
{
	/// <summary>
	/// While the order edit screen is current, a changed order has the chosen promotion matched
	/// again through EditCurrentOrder. The front refuses the edit while another plugin call runs,
	/// so the plugin's own discount changes do not come back here.
	/// </summary>
	public void OnNext(EntityChangedEventArgs<IOrder> value)
	{
		if (CurrentScreen is IOrderEditScreen)
		{
			PluginContext.Operations.TryEditCurrentOrder(EditCurrentOrder);
		}
	}
}
