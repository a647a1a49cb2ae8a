using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MagicStorageValheim;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MagicStorageValheim.Tests
{
    /// <summary>
    /// One game session through the host driver, in its own working folder. The mod's static state
    /// is put back as a fresh process would have it, since every test shares this process.
    /// </summary>
    public sealed class Game : IDisposable
    {
        static Dictionary<FieldInfo, object> s_initialStatics;
        readonly GameDriver m_driver;

        public Game()
        {
            ResetModStatics();
            Dir = Path.Combine(Path.GetTempPath(), "msv-test-" + Guid.NewGuid().ToString("N"));
            m_driver = new GameDriver(Dir);
            m_driver.Start(typeof(MagicStoragePlugin).Assembly);
        }

        public string Dir { get; }
        public string Transcript => m_driver.Transcript;
        public string ConfigText => File.ReadAllText(m_driver.ConfigPath);

        /// <summary>Runs the command lines and returns what they printed.</summary>
        public string Run(string script)
        {
            int start = m_driver.Transcript.Length;
            m_driver.Run(script);
            return m_driver.Transcript.Substring(start);
        }

        /// <summary>A stack of the item prefab at a grid slot, made as the game makes items.</summary>
        public static ItemDrop.ItemData Item(string prefab, int stack, int x = 0, int y = 0)
        {
            var item = ItemDrop.FromPrefab(ObjectDB.instance.GetItemPrefab(prefab));
            item.m_stack = stack;
            item.m_gridPos = new Vector2i(x, y);
            return item;
        }

        public void Dispose()
        {
            m_driver.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        static void ResetModStatics()
        {
            var fields = typeof(MagicStoragePlugin).Assembly.GetTypes()
                .Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsLiteral && !f.IsInitOnly && f.GetCustomAttribute<ThreadStaticAttribute>() == null)
                .ToList();
            if (s_initialStatics == null)
            {
                foreach (var t in fields.Select(f => f.DeclaringType).Distinct()) System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                s_initialStatics = fields.ToDictionary(f => f, f => f.GetValue(null));
            }
            foreach (var kv in s_initialStatics) kv.Key.SetValue(null, kv.Value);
        }
    }
}
