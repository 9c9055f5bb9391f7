/*
 * Keeps named string settings in a SQLite table stored in the user's documents folder, with at
 * most one row per name. Each method opens its own connection from DatabasePath, runs one query by
 * name and closes it, so calls need no set-up order. Some settings hold JSON arrays of objects:
 * AppendSetting builds them by splicing text, and the JSON methods parse them with JArray to read
 * or filter elements by one property's value.
 */
using System;
using System.Linq;
using SQLite;
using System.IO;
using System.Threading.Tasks;
using static System.Math;
using System.Net.Http;
using Newtonsoft.Json;


using Newtonsoft.Json.Linq;

namespace Ixtefen
{
    /// <summary>
    /// One row per setting; Id is assigned by SQLite on insert, and the unique index on setName
    /// makes a second insert of an existing name fail.
    /// </summary>
    [Table("SettingItem")]
    class SettingItem
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [Unique]
        public string setName { get; set; }
        public string setValue { get; set; }
    }
  
    public class Settings
    {
        /// <summary>
        /// Recomputed on every access by joining the documents folder with a fixed file name, so
        /// every method opens the same file.
        /// </summary>
        public static string DatabasePath
        {
            get
            {
                var dbFile = "ixtefen.db3";
                var docsDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

                return Path.Combine(docsDir, dbFile);
            }
        }
        /// <summary>
        /// Upsert: when a row with this name exists, a new item carrying that row's Id is passed to
        /// Update, which matches rows by primary key and overwrites the value; otherwise Insert
        /// adds a row. The insert branch would collide with the unique index if the name already
        /// existed.
        /// </summary>
        public static void SetSetting(string setName, string setValue)
        {
            var db = new SQLiteConnection(DatabasePath);
            var listOfSettings = db.Query<SettingItem>("Select * From SettingItem where setName = ?", setName);

            if (listOfSettings.Count > 0)
            {
                var singleSetting = new SettingItem();
                singleSetting.Id = listOfSettings.First().Id;
                singleSetting.setName = listOfSettings.First().setName;
                singleSetting.setValue = setValue;
                db.Update(singleSetting);
            }
            else
            {
                var newSetting = new SettingItem();
                newSetting.setName = setName;
                newSetting.setValue = setValue;
                db.Insert(newSetting);
            }

            db.Close();
        }

        public static void DeleteSetting(string setName)
        {
            var db = new SQLiteConnection(DatabasePath);
            db.Execute("Delete From SettingItem where setName = ?", setName);
            db.Close();
        }
        /// <summary>
        /// Adds an object to a stored JSON array by editing text rather than parsing it. Stored
        /// [{"a":1}] with appended {"b":2}: when start is false, "}]" becomes "}, ", giving
        /// [{"a":1}, {"b":2}]; when start is true, "[{" becomes ", {" behind a new "[" and the
        /// appended value, giving [{"b":2}, {"a":1}]. Replace acts on every occurrence in the
        /// stored text.
        /// </summary>
        public static void AppendSetting(string setName, bool start, string appendedValue)
        {
            string setValue = GetSetting(setName);

            if (!string.IsNullOrEmpty(setValue) && setValue != "[]")
            {
                if (start)
                {
                    setValue = "[" + appendedValue + setValue.Replace("[{", ", {");
                }
                if (!start)
                {
                    setValue = setValue.Replace("}]", "}, ") + appendedValue + "]";
                }
            }
            else
            {
                // A missing, empty or "[]" value starts a new one-element array.
                setValue = "[" + appendedValue + "]";
            }

            SetSetting(setName, setValue);
        }

        /// <summary>
        /// Returns null when no row has this name.
        /// </summary>
        public static string GetSetting(string setName)
        {
            var db = new SQLiteConnection(DatabasePath);
            var listOfSettings = db.Query<SettingItem>("Select * From SettingItem where setName = ?", setName);

            if (listOfSettings.Count > 0)
            {
                db.Close();
                return listOfSettings.First().setValue;
            }
            else
            {
                db.Close();
                return null;
            }
        }

        /// <summary>
        /// Has no await, so it runs synchronously and returns an already completed task with the
        /// same result as GetSetting.
        /// </summary>
        public static async Task<string> aGetSetting(string setName)
        {
            var db = new SQLiteConnection(DatabasePath);
            var listOfSettings = db.Query<SettingItem>("Select * From SettingItem where setName = ?", setName);

            if (listOfSettings.Count > 0)
            {
                db.Close();
                return listOfSettings.First().setValue;
            }
            else
            {
                db.Close();
                return null;
            }
        }
        /// <summary>
        /// Reads one property of the first array element. A value that is not a JSON array, an
        /// empty array (index 0 throws) or a missing property (null ToString throws) all end in the
        /// catch and return null.
        /// </summary>
        public static string GetJsonSubSetting(string setName, string subsetName)
        {
            var db = new SQLiteConnection(DatabasePath);
            var listOfSettings = db.Query<SettingItem>("Select * From SettingItem where setName = ?", setName);


            if (listOfSettings.Count > 0)
            {
                try
                {
                    JArray array = JArray.Parse(listOfSettings.First().setValue);

                    db.Close();
                    return array[0][subsetName].ToString();
                }
                catch (Exception)
                {
                    db.Close();
                    return null;
                }
            }
            else
            {
                db.Close();
                return null;
            }
        }

        /// <summary>
        /// Returns one property of the first element whose whereName property equals whereValue.
        /// For stored [{"id":"3","name":"x"}], whereName "id", whereValue "3" and subsetName
        /// "name", the result is "x". When no element matches, First throws and the catch returns
        /// null.
        /// </summary>
        public static string GetJsonSubSettingWhere(string setName, string subsetName, string whereName, string whereValue)
        {
            var db = new SQLiteConnection(DatabasePath);
            var listOfSettings = db.Query<SettingItem>("Select * From SettingItem where setName = ?", setName);


            if (listOfSettings.Count > 0)
            {
                try
                {
                    JArray array = JArray.Parse(listOfSettings.First().setValue);

                    db.Close();
                    // The comparison uses the token's text, so a numeric 3 in the JSON matches
                    // whereValue "3".
                    JToken results = array.First(x => x[whereName].ToString() == whereValue);
                    if (results != null)
                    {
                        return results[subsetName].ToString();
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    db.Close();
                    return null;
                }
            }
            else
            {
                db.Close();
                return null;
            }
        }


        /// <summary>
        /// Rewrites the setting without the elements whose whereName property equals whereValue,
        /// saving compact JSON through SetSetting on its own connection. Returns true after a
        /// rewrite or when no row exists, and false when parsing or filtering throws.
        /// </summary>
        public static bool DeleteJsonSubSettingWhere(string setName, string whereName, string whereValue)
        {
            var db = new SQLiteConnection(DatabasePath);
            var listOfSettings = db.Query<SettingItem>("Select * From SettingItem where setName = ?", setName);


            if (listOfSettings.Count > 0)
            {
                try
                {
                    JArray array = JArray.Parse(listOfSettings.First().setValue);

                    db.Close();
                    // Where is lazy, so an element lacking whereName throws inside the foreach;
                    // the catch then returns false before SetSetting, leaving the stored value
                    // unchanged.
                    var filtered = array.Where(xx => xx[whereName].ToString() != whereValue);

                    JArray newArr = new JArray();
                    foreach (var x in filtered)
                        newArr.Add(x);

                    SetSetting(setName, newArr.ToString(Formatting.None));

                    return true;
                }
                catch (Exception)
                {
                    db.Close();

                    return false;
                }
            }
            else
            {
                db.Close();
                return true;
            }
        }

        /// <summary>
        /// Has no await, so it runs synchronously with the same lookup and null cases as
        /// GetJsonSubSettingWhere.
        /// </summary>
        public static async Task<string> aGetJsonSubSettingWhere(string setName, string subsetName, string whereName, string whereValue)
        {
            var db = new SQLiteConnection(DatabasePath);
            var listOfSettings = db.Query<SettingItem>("Select * From SettingItem where setName = ?", setName);


            if (listOfSettings.Count > 0)
            {
                try
                {
                    JArray array = JArray.Parse(listOfSettings.First().setValue);

                    db.Close();
                    JToken results = array.First(x => x[whereName].ToString() == whereValue);
                    if (results != null)
                    {
                        return results[subsetName].ToString();
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception)
                {
                    db.Close();
                    return null;
                }
            }
            else
            {
                db.Close();
                return null;
            }
        }
    }

    public class DegItemsample
    {
        public string pname { get; set; }
        public int pid { get; set; }
      public string degree { get; set; }
    }




}
