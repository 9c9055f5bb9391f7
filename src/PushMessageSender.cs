 

using Android.Gms.Extensions;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json;

namespace Ixtefen
{
    class PushMessageSender
    {
        const string API_KEY = "YOUR_FCM_SERVER_KEY";
        const string senderId = "";
 





    }
}
