/*
 * Loads the assembly Name.dll from the plugin folder, resolves the type Name.Module, and invokes
 * its DllShowDialog method through reflection. Any load failure leaves the stored type null, so
 * IsLoaded must be checked before CallDialog.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;

namespace RenroNor.common
{
    /// <summary>
    /// DllLoaderクラス
    /// pluginフォルダからdllをロード、メソッドを実行する
    /// </summary>
    class DLLLoader
    {
        //ロードしたdllのTypeを格納
        private Type type;

        public DLLLoader()
        {
            type = null;
        }

        //ロードするdllのパスを指定してアセンブリを取得、Typeを格納
        public DLLLoader(String Name, String Module)
        {
            try
            {
                // The path is relative, so it resolves against the process's current directory.
                Assembly assembly = Assembly.LoadFrom(@"plugin\" + Name + ".dll");
                assembly.GetModule(Name + ".dll");
                //クラスを指定して、Typeを取得している
                type = assembly.GetType(Name + "." + Module);
            }
            catch (Exception e)
            {
                // Load errors are swallowed; IsLoaded returning false is the only sign of failure.
                string msg = e.Message;
            }
        }

        public bool IsLoaded()
        {
            return (type != null);
        }

        //メソッドを実行
        public void CallDialog(List<string> nodeID, String ip, int dstport, int srcport, String arpIP, String mac, Boolean flg, String nic)
        {
            // Each call creates a new instance through the public parameterless constructor. The
            // eight arguments are passed by position and must match DllShowDialog's parameter
            // order.
            object obj = Activator.CreateInstance(type);
            type.GetMethod("DllShowDialog").Invoke(obj, new object[] { nodeID, ip, dstport, srcport, arpIP, mac, flg, nic });
        }
    }
}
