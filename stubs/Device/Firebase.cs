// Stand-in for Firebase on the phone (Firebase.Iid and Firebase.Messaging): this install's device
// token, made once and kept beside the settings database, and the topics it subscribes to.
using System;
using System.IO;

namespace Firebase.Iid
{
    public class FirebaseInstanceId
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        internal static string DataFile(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), name);
        }

        public string Token
        {
            get
            {
                var file = DataFile("fcm_token.txt");
                if (!File.Exists(file)) File.WriteAllText(file, Guid.NewGuid().ToString("N"));
                return File.ReadAllText(file);
            }
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessaging
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        public void SubscribeToTopic(string topic)
        {
            var file = Firebase.Iid.FirebaseInstanceId.DataFile("fcm_topics.txt");
            var topics = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            if (Array.IndexOf(topics, topic) < 0) File.AppendAllLines(file, new[] { topic });
        }
    }
}
