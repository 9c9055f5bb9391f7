using Xamarin.Forms;

namespace Ixtefen
{
    /// <summary>
    /// The master-detail page Login shows; its master, the role's menu, is made once this page is
    /// the main page, since MDPMaster may load a notification's page into it at once.
    /// </summary>
    public class MDP : MasterDetailPage
    {
        protected override void OnParentSet()
        {
            if (Master == null && Parent != null)
            {
                Master = new MDPMaster();
            }
            base.OnParentSet();
        }
    }
}
