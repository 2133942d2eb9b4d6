/*
 * Declares, within the MainWindow partial class, the main flow's step values, a delegate signature
 * for find-step change notifications, and a two-value online type.
 */
using System.Net.Http;
namespace TNetManager
{
   public partial class MainWindow
   {
      /// <summary>
      /// Most steps come as a request value followed by an -ING value for the in-progress phase,
      /// and sometimes an END value.
      /// </summary>
      enum MAINSTEP
      {
         LOADING,
         IDE,
         ONLINE,                 //檢查線上/
         ONLINECHECKING,
         ONLINECHECKEND,
         OFFLINE,                //問使用者上線問題。
         FIND,                   //廣播找附近TNET裝置
         FINDING,                //找TNET中...
         FINDERROR,
         FINDEND,                //是否要重找或IDE
         QUERYSTATE,             //讀取TNET訊息
         QUERYSTATEING,
         QUERYEQ,                //讀取公司/儀器/模組列表
         QUERYEQING,
         QUERYEQEND,
         SENDCURRENT,
         SENDCURRENTING,
         EXIT,
      };


      public delegate void MainFindStepChangedEventHandler(int nfindcount, bool bfindfinish);

      enum ONLINETYPE
      {
         FROMDEVICE,
         CURRENTSETTING
      };

   }
}
