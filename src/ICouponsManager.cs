/*
 * Contract for redeeming coupon codes, listing product authorizations, and telling callers whether
 * redemption needs login or custom UI.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValroVan
{
    public interface ICouponsManager
    {
        Task<List<ProductAuth>> GetAuthorizations();
        Task<List<string>> RedeemCouponCode(string couponCode);
        bool GetRedeemCouponRequiresLogin();
        bool GetRedeemCouponRequiresCustomUI();
    }
}
