using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Ixtefen
{
    public partial class HomeWork : ContentPage
    {
        public HomeWork(string cid, string subjid, string sid)
        {
            InitializeComponent();
            GetHwData();
        }

        public void GetHwData()
        {
            var alertJson = "";
            var cid = Settings.GetJsonSubSetting("pupillogin", "cid");
            alertJson = Settings.GetSetting("pthw@"+ cid);
            try
            {
                var alerts = JArray.Parse(alertJson.ToString());
                var alertsOrdered = alerts.OrderByDescending(x => x["datetime"]);
                foreach (var item in alertsOrdered)
                {

                    var mydata = Settings.GetJsonSubSettingWhere("psubj",
                      "namee",
                      "id2",
                      item["subjid"].ToString());

                    var msg = new ChatBubble
                    {
                        mes = item["value"].ToString(),
                        mdate = DateTime.Parse(item["datetime"].ToString()).ToString("dd/MM/yyyy HH:mm") + " | " + mydata,
                        type = "A"
                    };
                    AlertsListListView.Children.Add(msg);
                }

            }
            catch (Exception)
            {

            }

            LoadingLayout.IsVisible = false;
            if (AlertsListListView.Children.Count == 0)
            {
                NotFound.IsVisible = true;
            }
            Content.IsVisible = true;
        }

        void Alerts_OnAppearing(object sender, EventArgs e)
        {
            AlertsScrollView.ScrollToAsync(AlertsListListView, ScrollToPosition.End, false);
            ConentLayout.HeightRequest = MainScrollView.Height;
        }
    }
}
