/*
 * Declares four SQLite-net row classes, each mapped by its Table attribute to a named table with
 * an auto-incremented integer key Id that SQLite assigns on insert; most also carry a separate
 * string sId column.
 */
using SQLite;
using System;

namespace Ixtefen
{
    [Table("Terms")]
    public class Terms
    {
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public string sId { get; set; }
        public string SetID { get; set; }
        public int Num { get; set; }
        public string Type { get; set; }
        public string Term { get; set; }
        public string Desc { get; set; }
        public int Level { get; set; }
    }



    /// <summary>
    /// The Table attribute fixes the stored table name, so renaming the class leaves the SF table
    /// untouched.
    /// </summary>
    [Table("SF")]
    public class SF
    {
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public string sId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string ParentID { get; set; }
        public string Security { get; set; }
        public string UserID { get; set; }
        public string info { get; set; }
        public DateTime DateTime { get; set; }
    }

    // Users
    [Table("Users")]
    public class Users
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string sId { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string Subs { get; set; }
        public DateTime DateTime { get; set; }
        public string ImageURL { get; set; }
    }

    /// <summary>
    /// The class is dbAbsence but rows live in the Absence table; queries go through the class
    /// type.
    /// </summary>
    [Table("Absence")]
    public class dbAbsence
    {
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public DateTime Date { get; set; }
        public string id2 { get; set; }
        public string giab { get; set; }
    }
}
