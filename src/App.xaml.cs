/*
 * Registers a resolver in the constructor so that when the runtime cannot find XamlAnimatedGif or
 * Newtonsoft.Json, it loads that library from a resource embedded in the running assembly. The
 * handler matches the requested name against the prefix list, finds the embedded resource whose
 * name ends with that file name, reads all of its bytes and loads them. A name not in the list, a
 * missing resource or a null stream returns null, so the runtime's normal failure follows.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace _tellaLio
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Prefixes are compared with the requested full display name, e.g. "Newtonsoft.Json,
        /// Version=..., Culture=neutral" starts with "Newtonsoft.Json".
        /// </summary>
        private readonly string[] dlls = new[] { "XamlAnimatedGif", "Newtonsoft.Json" };

        public App()
        {
            // Hooked in the constructor, before any window code runs, so the handler is in place
            // when these types are first needed.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string resources = null;
            Assembly currentAssembly;
            foreach (var item in dlls)
            {
                if (args.Name.StartsWith(item))
                {
                    resources = item + ".dll";
                    break;
                }
            }

            //遍历完没找到
            if (string.IsNullOrEmpty(resources))
            {
                return null;
            }
            currentAssembly = Assembly.GetExecutingAssembly();
            // Manifest names carry a namespace prefix, so EndsWith matches e.g.
            // "_tellaLio.Newtonsoft.Json.dll".
            resources = currentAssembly.GetManifestResourceNames().FirstOrDefault(s => s.EndsWith(resources));

            //没有这个dll文件
            if (string.IsNullOrEmpty(resources))
            {
                return null;
            }
            using (Stream stream = currentAssembly.GetManifestResourceStream(resources))
            {
                if (stream == null)
                {
                    return null;
                }
                // The buffer is sized to the whole resource so the assembly is loaded from one
                // byte array.
                byte[] result = new byte[stream.Length];
                stream.Read(result, 0, result.Length);
                return Assembly.Load(result);
            }
        }
    }
}
