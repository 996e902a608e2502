-- 服务所需的表结构 (MariaDB/MySQL)
CREATE TABLE SystemConfig (PRCDate datetime NULL, PUPDate datetime NULL, OperationTime datetime NULL, CurrUser varchar(50) NULL);
INSERT INTO SystemConfig (CurrUser) VALUES ('');

CREATE TABLE Users (U_ID int AUTO_INCREMENT PRIMARY KEY, U_LoginName varchar(50) NOT NULL, U_UserName varchar(50) NULL, U_password varchar(64) NULL,
  U_Enabled int NOT NULL DEFAULT 1, U_Type int NOT NULL DEFAULT 1, is_delete int NOT NULL DEFAULT 0, UNIQUE KEY uq_U_LoginName (U_LoginName));
CREATE TABLE Roles (R_ID int AUTO_INCREMENT PRIMARY KEY, R_Name varchar(50) NOT NULL, is_delete int NOT NULL DEFAULT 0, UNIQUE KEY uq_R_Name (R_Name));
CREATE TABLE User_Role (UR_UID int NOT NULL, UR_RID int NOT NULL);
CREATE TABLE Permission (P_ID int AUTO_INCREMENT PRIMARY KEY, P_Name varchar(50) NOT NULL, P_Code varchar(50) NULL, P_Type int NOT NULL DEFAULT 1,
  is_delete int NOT NULL DEFAULT 0, UNIQUE KEY uq_P_Name (P_Name));
CREATE TABLE Role_Permission (RP_RID int NOT NULL, RP_PID int NOT NULL);

CREATE TABLE Guest (G_ID int AUTO_INCREMENT PRIMARY KEY, G_Name varchar(100) NOT NULL, G_Code varchar(50) NOT NULL,
  UNIQUE KEY uq_G_Name (G_Name), UNIQUE KEY uq_G_Code (G_Code));
CREATE TABLE PurchaseOrder (PO_ID int AUTO_INCREMENT PRIMARY KEY, PO_NO varchar(50) NOT NULL, PO_GuestID int NOT NULL, PO_Status varchar(10) NOT NULL DEFAULT 'N',
  PO_BTime datetime NULL, PO_ETime datetime NULL, PO_YWY varchar(50) NULL, PO_Dis varchar(255) NULL, UNIQUE KEY uq_PO_NO (PO_NO));
CREATE TABLE PurchaseGoods (PG_ID int AUTO_INCREMENT PRIMARY KEY, PG_POID int NOT NULL, PG_Name varchar(100) NULL, PG_GM varchar(100) NULL, PG_Dis varchar(255) NULL,
  PG_Status varchar(10) NOT NULL DEFAULT 'N', PG_Quantity double NOT NULL DEFAULT 0, PG_WorkFlow text NULL, PG_CurrFlow text NULL, is_delete int NOT NULL DEFAULT 0);

CREATE TABLE UserOpreator (UO_ID int AUTO_INCREMENT PRIMARY KEY, UO_UID int NOT NULL DEFAULT 0, UO_UName varchar(50) NULL, UO_LCID int NOT NULL DEFAULT 0,
  UO_Type int NOT NULL DEFAULT 0, UO_FQuantity double NOT NULL DEFAULT 0, UO_Quantity double NOT NULL DEFAULT 0, UO_BadQuantity double NOT NULL DEFAULT 0,
  UO_LostQuantity double NOT NULL DEFAULT 0, UO_Weight double NOT NULL DEFAULT 0, UO_BWeight double NOT NULL DEFAULT 0, UO_EWeight double NOT NULL DEFAULT 0,
  UO_Status int NOT NULL DEFAULT 0, UO_BDate datetime NULL, UO_EDate datetime NULL, UO_KouKuan double NOT NULL DEFAULT 0, UO_UPrice double NOT NULL DEFAULT 0,
  UO_JijiaQuantity double NOT NULL DEFAULT 0, UO_Date datetime NULL, UO_Dis varchar(255) NULL, UO_Mark varchar(255) NULL, UO_InsertDate datetime NULL,
  UO_ModifyDate datetime NULL, UO_CompletedQuantity double NOT NULL DEFAULT 0, UO_UseTimeLong double NOT NULL DEFAULT 0, UO_LiuZhuanTimeLong double NOT NULL DEFAULT 0,
  UO_PreID int NOT NULL DEFAULT 0, UO_OName varchar(50) NULL, UO_NextOName varchar(50) NULL, is_delete int NOT NULL DEFAULT 0);
CREATE TABLE UserOpreatorDetail (UD_ID int AUTO_INCREMENT PRIMARY KEY, UD_UOID int NOT NULL DEFAULT 0, UD_Date datetime NULL, UD_Quantity double NOT NULL DEFAULT 0,
  UD_Weight double NOT NULL DEFAULT 0, UD_BadQuantity double NOT NULL DEFAULT 0, UD_BadWeight double NOT NULL DEFAULT 0, UD_UPrice double NOT NULL DEFAULT 0,
  UD_Koukuan double NOT NULL DEFAULT 0, UD_Mark varchar(255) NULL, UD_Dis varchar(255) NULL, UD_NO varchar(50) NULL, UD_GM varchar(100) NULL,
  UD_InsertDate datetime NULL, UD_LastModifyDate datetime NULL, is_delete int NOT NULL DEFAULT 0);
