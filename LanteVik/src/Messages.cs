/*
 * Defines three serializable data classes that hold every value as a string, including
 * identifiers, quantities, weights, prices and timestamps. AppMessage is the outer container. It
 * holds flat fields alongside an array of UserOpreator_M, a single UserOpreator_M and an array of
 * UserOpreatorDetail_M. Each UserOpreator_M can in turn hold its own UserOpreatorDetail_M array.
 * Each constructor fills its string properties with defaults: numeric-looking fields start as "0",
 * text fields as empty, and date fields as the current local time formatted yyyy-MM-dd HH:mm:ss.
 */
using System;

namespace LanteVik
{
    /// <summary>
    /// The attribute marks the class for .NET runtime serialization, and every member is either a
    /// string or an array or instance of these same serializable classes.
    /// </summary>
    [Serializable]
    public class UserOpreator_M
    {
        /// <summary>
        /// The constructor never assigns this array, so it stays null on a new instance and code
        /// reading it must check for null before iterating; AppMessage.UODS, by contrast, starts as
        /// an empty array.
        /// </summary>
        public LanteVik.UserOpreatorDetail_M[] UODS { get; set; }
        public string UO_ID { get; set; }
        public string UO_UID { get; set; }
        public string UO_UName { get; set; }
        public string UO_LCID { get; set; }
        public string UO_Type { get; set; }
        public string UO_FQuantity { get; set; }
        public string UO_Quantity { get; set; }
        public string UO_BadQuantity { get; set; }
        public string UO_LostQuantity { get; set; }
        public string UO_Weight { get; set; }
        public string UO_BWeight { get; set; }
        public string UO_EWeight { get; set; }
        public string UO_Status { get; set; }
        public string UO_BDate { get; set; }
        public string UO_EDate { get; set; }
        public string UO_KouKuan { get; set; }
        public string UO_UPrice { get; set; }
        public string UO_JijiaQuantity { get; set; }
        public string UO_Date { get; set; }
        public string UO_Dis { get; set; }
        public string UO_Mark { get; set; }
        public string UO_InsertDate { get; set; }
        public string UO_ModifyDate { get; set; }
        public string UO_CompletedQuantity { get; set; }
        public string UO_UseTimeLong { get; set; }
        public string UO_LiuZhuanTimeLong { get; set; }
        public string UO_PreID { get; set; }
        public string UO_OName { get; set; }
        public string UO_NextOName { get; set; }
  
        public UserOpreator_M()
        {
            UO_ID = "0";
            UO_UID = "0";
            UO_UName = "";
            UO_LCID = "0";
            UO_Type = "0";
            UO_FQuantity = "0";
            UO_Quantity = "0";
            UO_BadQuantity = "0";
            UO_LostQuantity = "0";
            UO_Weight = "0";
            UO_BWeight = "0";
            UO_EWeight = "0";
            UO_Status = "0";
            // Each timestamp makes its own DateTime.Now call, so two fields set in one constructor
            // can differ if the clock crosses a second boundary between calls; all of them are
            // local time, not UTC.
            UO_BDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            UO_EDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            UO_KouKuan = "0";
            UO_UPrice = "0";
            UO_JijiaQuantity = "0";
            UO_Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            UO_Dis = "";
            UO_Mark = "";
            UO_InsertDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            UO_ModifyDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            UO_CompletedQuantity = "0";
            UO_UseTimeLong = "0";
            UO_LiuZhuanTimeLong = "0";
            UO_PreID = "0";
            UO_OName = "";
            UO_NextOName = "";
        }
    }


    [Serializable]
    public class UserOpreatorDetail_M
    {
        public string UD_ID { get; set; }
        public string UD_UOID { get; set; }
        public string UD_Date { get; set; }
        public string UD_Quantity { get; set; }
        public string UD_Weight { get; set; }
        public string UD_BadQuantity { get; set; }
        public string UD_BadWeight { get; set; }
        public string UD_UPrice { get; set; }
        public string UD_Koukuan { get; set; }
        public string UD_Mark { get; set; }
        public string UD_Dis { get; set; }
        public string UD_NO { get; set; }
        public string UD_GM { get; set; }
        public string UD_InsertDate { get; set; }
        public string UD_LastModifyDate { get; set; }

        public UserOpreatorDetail_M()
        {
            UD_ID = "0";
            UD_UOID = "0";
            UD_Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            UD_Quantity = "0";
            UD_Weight = "0";
            UD_BadQuantity = "0";
            UD_BadWeight = "0";
            UD_UPrice = "0";
            UD_Koukuan = "0";
            UD_Mark = "";
            UD_Dis = "";
            // UD_NO and UD_GM start as empty strings rather than "0", matching the free-text
            // defaults instead of the numeric ones.
            UD_NO = "";
            UD_GM = "";
            UD_InsertDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            UD_LastModifyDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }


    [Serializable]
    public class AppMessage
    {
        public string G_Name { get; set; }
        public string G_Code { get; set; }
        public string PO_NO { get; set; }
        public string PO_Dis { get; set; }
        public string PO_BTime { get; set; }
        public string PO_ETime { get; set; }
        public string PO_YWY { get; set; }
        public string PG_ID { get; set; }
        public string PG_Name { get; set; }
        public string PG_GM { get; set; }
        public string PG_Quantity { get; set; }
        public string PG_OQuantity { get; set; }
        public string PG_Dis { get; set; }
        public string PG_LockedQuantity { get; set; }
        public LanteVik.UserOpreator_M[] UOS { get; set; }
        public UserOpreator_M UO { get; set; }
        public LanteVik.UserOpreatorDetail_M[] UODS { get; set; }
        public string U_ID { get; set; }
        public string U_UserName { get; set; }
        public string U_LoginName { get; set; }
        public string U_password { get; set; }
        public string U_Enabled { get; set; }
        public string R_Name { get; set; }
        public string R_Permissions { get; set; }
        public string ResponseMessage { get; set; }
        public string Action { get; set; }

        public AppMessage()
        {
            G_Name = "";
            G_Code = "";
            PO_NO = "";
            PO_Dis = "";
            // PO_BTime and PO_ETime both take the construction time, so a fresh message describes
            // an effectively zero-length span until one of them is assigned.
            PO_BTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            PO_ETime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            PO_YWY = "";
            PG_ID = "0";
            PG_Name = "";
            PG_GM = "";
            PG_Quantity = "0";
            PG_OQuantity = "0";
            PG_Dis = "";
            PG_LockedQuantity = "0";
            // The arrays start empty rather than null, so code can read Length or loop over UOS
            // and UODS on a fresh message without a null check; UO gets a full default instance,
            // whose own UODS is still null.
            UOS = new UserOpreator_M[0];
            UO = new UserOpreator_M();
            UODS = new UserOpreatorDetail_M[0];
            U_ID = "0";
            U_UserName = "";
            U_LoginName = "";
            U_password = "";
            // U_Enabled is the only field in this class whose default is "1" instead of "0" or
            // empty.
            U_Enabled = "1";
            R_Name = "";
            R_Permissions = "";
            // ResponseMessage defaults to the literal text "false", not an empty string, so a
            // message that is never filled in carries that value.
            ResponseMessage = "false";
            Action = "";
        }
    }
}
