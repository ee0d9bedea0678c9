/*
 * Resolves assembly load requests in the current application domain from resources embedded in
 * this assembly. Attach hooks ResolveAssembly onto AppDomain.AssemblyResolve at most once. Each
 * request is checked in turn against a cache of names that failed before, then against assemblies
 * already loaded. It is then mapped to a lowercase key that selects an assembly resource and,
 * optionally, a symbol resource. Resources named with .compressed are inflated in memory before
 * Assembly.Load, and the shared failure cache is guarded by nullCacheLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    /// <summary>
    ///     Loads assemblies from embedded resources.
    /// </summary>
    [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
    internal static class AssemblyLoader
    {
        private static object nullCacheLock = new object();
        /// <summary>
        /// Full requested names that found no embedded resource; only key presence matters, and a
        /// hit makes ResolveAssembly return null at once.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keyed by the lowercase name GetAssemblyResourceName builds; the default comparer is
        /// case-sensitive, so keys must be stored lowercase.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Same keys as assemblyNames; a key missing here only means the assembly loads without
        /// symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
        }

        /// <summary>
        /// A null culture becomes the empty string, so it compares equal to the invariant culture,
        /// whose Name is also empty.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return string.Empty;
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, case-insensitively; version and public key
        /// token are ignored, so any loaded version satisfies the request.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        private static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            // Example: "Foo.Bar, Culture=de-DE" yields "de-de.foo.bar", while a neutral "Foo.Bar"
            // yields "foo.bar".
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = (CultureToString(requestedAssemblyName.CultureInfo) + "." + name).ToLowerInvariant();
            }
            return name;
        }

        /// <summary>
        ///     Copies the contents of one stream to another.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        ///     Loads the stream from the embedded resource.
        /// </summary>
        /// <returns>The stream, or null if the resource doesn't exist.</returns>
        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        private static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            // Compressed resources hold raw Deflate data and are inflated fully into memory, so
            // both the resource stream and the decompressor can be disposed before returning.
            if (fullName.EndsWith(".compressed"))
            {
                using (var arch = currentAssembly.GetManifestResourceStream(fullName))
                using (var compressed = new DeflateStream(arch, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressed, memStream);
                    // Rewinds so the caller reads from the start and can size its buffer from
                    // Length.
                    memStream.Position = 0;
                    return memStream;
                }
            }

            // Uncompressed resources come back as the manifest stream itself, or null if absent;
            // the caller disposes either kind.
            return currentAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase", Justification = "By design.")]
        private static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from Length, so the stream must support it, as the MemoryStream
            // from inflating does.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var name = GetAssemblyResourceName(requestedAssemblyName);
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            // The same key selects the symbols; with none embedded, the assembly is loaded from
            // its image alone below.
            using (var stream = LoadStream(symbolNames, name))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // nullCache stores this full display name rather than the lowercase key, so requests
            // differing only in version are cached separately.
            var name = e.Name;
            var requestedAssemblyName = new AssemblyName(name);

            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(name))
                {
                    return null;
                }
            }

            // Reuses an assembly already in the domain rather than loading another copy from
            // bytes.
            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                // Cached before the retargetable fallback, so a later request for the same full
                // name returns null at the top whatever that fallback returned.
                lock (nullCacheLock)
                {
                    nullCache[name] = true;
                }
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        private static int isAttached;

        /// <summary>
        ///     Attaches the assembly loader to the current app domain.
        /// </summary>
        /// <param name="subscribe">True to also register an event handler on the <see cref="AppDomain.AssemblyResolve" /> event.</param>
        /// <seealso cref="AppDomain.AssemblyResolve" />
        public static void Attach(bool subscribe)
        {
            // Exchange sets the flag and returns its old value, so only the first call gets past;
            // Attach(false) then Attach(true) never subscribes the handler.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += ResolveAssembly;
            }
        }
    }
}
