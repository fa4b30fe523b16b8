-- The database Web_SCM: the tables and procedures the program uses. Batches are split by GO lines.
CREATE TABLE T_CUST (
    CUST_CODE NVARCHAR(10) NOT NULL PRIMARY KEY,
    CUST_NAME NVARCHAR(50) NOT NULL
)
GO
-- What DIV 1 of NEW_SP_upd_T_EMS_TBL_CUST returns for a customer; dates as yyyyMMdd text.
CREATE TABLE T_EMS_CUST (
    CUST_CODE NVARCHAR(10) NOT NULL,
    LIFNR NVARCHAR(10) NOT NULL,
    MATNR NVARCHAR(18) NOT NULL,
    SDATE NVARCHAR(8) NOT NULL,
    EDATE NVARCHAR(8) NOT NULL
)
GO
-- The first five columns follow the fields of ZRT_MB51_001S, because the bulk copy maps by position.
CREATE TABLE T_EMS_TBL (
    LIFNR NVARCHAR(10),
    MATNR NVARCHAR(18),
    SDATE NVARCHAR(8),
    EDATE NVARCHAR(8),
    MENGE NVARCHAR(20),
    CUST_CODE NVARCHAR(10)
)
GO
CREATE PROCEDURE Sp_CommonCommInfoS
    @Div NVARCHAR(10),
    @CommClass NVARCHAR(50),
    @CommCode NVARCHAR(50)
AS
SELECT CUST_CODE AS StValue, CUST_NAME AS StName FROM T_CUST WHERE @Div = '5' ORDER BY CUST_CODE;
GO
-- DIV 1: the customer's rows to send to SAP. DIV 2: the rows just saved get the customer's code.
CREATE PROCEDURE NEW_SP_upd_T_EMS_TBL_CUST
    @DIV NVARCHAR(1),
    @CUST_CODE NVARCHAR(10)
AS
SELECT LIFNR, MATNR, SDATE, EDATE FROM T_EMS_CUST WHERE @DIV = '1' AND CUST_CODE = @CUST_CODE;
UPDATE T_EMS_TBL SET CUST_CODE = @CUST_CODE WHERE @DIV = '2' AND CUST_CODE IS NULL;
GO
