/*
 * Resolves assemblies the runtime cannot find by answering AppDomain.AssemblyResolve from
 * resources embedded in the executing assembly. Attach subscribes ResolveAssembly once. The
 * handler first returns an already loaded assembly with the same name and culture. Otherwise it
 * maps the lowercased, culture-prefixed name through assemblyNames to a resource, inflates
 * ".compressed" resources, and loads the bytes, adding symbols when symbolNames has the same key.
 * Names that resolve to nothing are recorded in nullCache, guarded by nullCacheLock, so repeat
 * requests return null at once.
 */
namespace Costura
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Security;
    using System.Threading;
    using System.Reflection;

    internal static class AssemblyLoader
    {
        /// <summary>
        /// Only key presence in nullCache matters; keys are the full requested names exactly as
        /// they arrive in e.Name.
        /// </summary>
        private static object nullCacheLock = new object();
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Keys are lowercased short names, prefixed with the culture name for satellite
        /// assemblies; values are manifest resource names. symbolNames uses the same key form.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Stays 0 until the first Attach; Interlocked.Exchange lets only that first call subscribe
        /// the handler.
        /// </summary>
        private static int isAttached;

        [ExcludeFromCodeCoverage]
        static AssemblyLoader()
        {
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
        }

        private static string CultureToString(CultureInfo culture)
        {
            // A null culture maps to "" so it compares equal to the neutral culture, whose Name is
            // also "".
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var loadedAssembly in loadedAssemblies)
            {
                var loadedAssemblyName = loadedAssembly.GetName();

                // Only name and culture are compared, both case-insensitively, so a loaded
                // assembly of any version or public key token satisfies the request.
                var cultureMatches = string.Equals(CultureToString(loadedAssemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase);
                var nameMatches = string.Equals(loadedAssemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase);

                if (nameMatches && cultureMatches)
                {
                    return loadedAssembly;
                }
            }
            return null;
        }

        [ExcludeFromCodeCoverage]
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];

            int read;
            // Read returning 0 marks the end of the source stream.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "deflateStream", Justification = "It's ok. We want to return the stream.")]
        private static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            // Compressed resources are fully inflated into a MemoryStream so both source streams
            // can be disposed. Position is reset to 0 so ReadStream starts at the first byte.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = currentAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }
            // Uncompressed resources are returned as the resource stream itself.
            return currentAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            // A name absent from the map yields null, which callers treat as "not embedded".
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        [SecuritySafeCritical]
        private static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from stream.Length and filled by a single Read call.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        [SecuritySafeCritical]
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: a request for "Newtonsoft.Json" with neutral culture gives the key
            // "newtonsoft.json". With culture fr-FR it gives "fr-FR.newtonsoft.json"; the culture
            // part keeps its case.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo + "." + assemblyName;
            }
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            // Symbols are looked up under the same key and, when present, are loaded together with
            // the assembly bytes.
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var assemblyNameSymbols = ReadStream(stream);
                    return Assembly.Load(assemblyData, assemblyNameSymbols);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // Skips all lookups for a full name that has already failed once.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var name = new AssemblyName(e.Name);

            // Reusing a loaded assembly avoids loading a second copy of the same name.
            var existingAssembly = ReadExistingAssembly(name);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, name);

            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Records the failure so later requests for this exact full name return null
                    // before any lookup.
                    nullCache[e.Name] = true;
                }

                if ((name.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    // This is needed to load retargetable assemblies
                    // See https://blogs.msdn.microsoft.com/junfeng/2014/04/14/the-net-framework-unifier-and-retargetable-assemblies/
                    // In which case the following line does the trick:
                    assembly = Assembly.Load(name);
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            // Returns without subscribing again if Attach already ran, so calling it twice adds no
            // second handler.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
