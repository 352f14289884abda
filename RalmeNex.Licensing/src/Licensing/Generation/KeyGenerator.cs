/*
 * Turns a LicenseKeyFile into a strong-named assembly of generated key classes.
 * GenerateLicenseFile builds a CodeDOM compile unit: assembly attributes carrying a bumped file
 * version, the generating user and time and a summary of the definitions, then one class per
 * KeyDefinition whose constructor registers its features. buildGeneratedCode compiles the unit to
 * disk, and only after that is the key file marked generated and saved. Any failure is rethrown
 * wrapped, and compiler errors are carried in the inner exception's message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Threading;

using Microsoft.CSharp;

using log4net;

namespace RalmeNex.Licensing.Generation
{
    public static class KeyGenerator
    {

        /// <summary>
        /// Returns the path the compiler reports for the written assembly; assemblyPath is the
        /// requested output file.
        /// </summary>
        public static string GenerateLicenseFile(string assemblyPath, LicenseKeyFile lkf)
        {

            try
            {

                string    windowsName = "[unknown]";
                // When no principal is set, the product attribute records "[unknown]" as the
                // generating user.
                if (Thread.CurrentPrincipal != null) windowsName = Thread.CurrentPrincipal.Identity.Name;

                // Builds the context list for the title attribute. For example, definitions (A,
                // n1) and (B, n2) give "A (n1), B (n2)", because the separator is added only once
                // the buffer is non-empty.
                StringBuilder    cmntBuffer = new StringBuilder();
                foreach (KeyDefinition kd in lkf.Definitions)
                {
                    _ = cmntBuffer.AppendFormat("{0}{1} ({2})", cmntBuffer.Length > 0 ? ", " : string.Empty, kd.ContextId, kd.NodeId);
                }

                CodeCompileUnit    ccu = new CodeCompileUnit();

                // Increments Version on the caller's object before anything is compiled; for
                // example, 4 becomes 5 and the file version attribute reads 0.0.0.5.
                lkf.Version++;

                CodeAttributeArgument[] attributeArgs = new CodeAttributeArgument[1];
                attributeArgs[0] = new CodeAttributeArgument(new CodePrimitiveExpression(string.Format("0.0.0.{0}", lkf.Version)));
                CodeAttributeDeclaration attrDecl = new CodeAttributeDeclaration(new CodeTypeReference("System.Reflection.AssemblyFileVersionAttribute"), attributeArgs);
                ccu.AssemblyCustomAttributes.Add(attrDecl);

                // DateTime.Now in the round-trip "o" format stamps when the keys were generated.
                attributeArgs[0] = new CodeAttributeArgument(new CodePrimitiveExpression(string.Format("RalmeNex product keys generated {0} by {1}", DateTime.Now.ToString("o"), windowsName)));
                attrDecl = new CodeAttributeDeclaration(new CodeTypeReference("System.Reflection.AssemblyProductAttribute"), attributeArgs);
                ccu.AssemblyCustomAttributes.Add(attrDecl);
                // In the format string, {1} is the customer and {0} the context list, so the title
                // reads, for example, "Keys for C1 context(s) [A (n1)]".
                attributeArgs[0] = new CodeAttributeArgument(new CodePrimitiveExpression(string.Format("Keys for {1} context(s) [{0}]", cmntBuffer.ToString(), lkf.Customer)));
                attrDecl = new CodeAttributeDeclaration(new CodeTypeReference("System.Reflection.AssemblyTitleAttribute"), attributeArgs);
                ccu.AssemblyCustomAttributes.Add(attrDecl);
                attributeArgs[0] = new CodeAttributeArgument(new CodePrimitiveExpression("RalmeNex Development, Inc."));
                attrDecl = new CodeAttributeDeclaration(new CodeTypeReference("System.Reflection.AssemblyCompanyAttribute"), attributeArgs);
                ccu.AssemblyCustomAttributes.Add(attrDecl);
                attributeArgs[0] = new CodeAttributeArgument(new CodePrimitiveExpression(string.Format("© RalmeNex Development {0}", DateTime.Now.Year)));
                attrDecl = new CodeAttributeDeclaration(new CodeTypeReference("System.Reflection.AssemblyCopyrightAttribute"), attributeArgs);
                ccu.AssemblyCustomAttributes.Add(attrDecl);

                // The generated classes derive from Key in this library, so the running assembly's
                // own file is referenced along with System.dll.
                string assemblyLocation = typeof(KeyGenerator).Assembly.Location;
                ccu.ReferencedAssemblies.Add(assemblyLocation);
                ccu.ReferencedAssemblies.Add("System.dll");

                CodeNamespace    ns = new CodeNamespace("RalmeNex.Licensing");
                _ = ccu.Namespaces.Add(ns);
                ns.Imports.Add(new CodeNamespaceImport("System"));
                ns.Imports.Add(new CodeNamespaceImport("RalmeNex.Licensing"));

                // Gives each definition a distinct class name: Key0, Key1 and so on, in definition
                // order.
                int         keyClassCounter = 0;

                foreach (KeyDefinition def in lkf.Definitions)
                {

                    CodeTypeDeclaration    keyClass = new CodeTypeDeclaration(string.Format("Key{0}", keyClassCounter++));
                    _ = keyClass.BaseTypes.Add(new CodeTypeReference("Key"));
                    CodeMemberField    keyField = new CodeMemberField(typeof(Guid), "_key");
                    keyField.Attributes = MemberAttributes.Private | MemberAttributes.Static;
                    // Draws a fresh GUID per class at generation time and embeds it as an
                    // uppercase literal, so rebuilding from the same definitions yields different
                    // key identifiers.
                    keyField.InitExpression = new CodeObjectCreateExpression(typeof(Guid), new CodePrimitiveExpression(Guid.NewGuid().ToString().ToUpper()));

                    CodeFieldReferenceExpression    fieldRef = new CodeFieldReferenceExpression(null, "_key");
                    CodePrimitiveExpression         context = new CodePrimitiveExpression(def.ContextId);
                    // Emitted as an expression, so DateTime.Now is evaluated when a generated key
                    // is constructed, not at generation time.
                    CodeFieldReferenceExpression    dateRef = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression("System.DateTime"), "Now");
                    CodePrimitiveExpression         nodeId = new CodePrimitiveExpression(def.NodeId);
                    CodeFieldReferenceExpression    ftrRef1 = null;
                    CodePrimitiveExpression         onRef = new CodePrimitiveExpression(true);
                    CodePrimitiveExpression         countRef = null;
                    CodePrimitiveExpression         volatileRef = null;

                    _ = keyClass.Members.Add(keyField);
                    CodeConstructor    keyConstructor = new CodeConstructor();
                    keyConstructor.Attributes = MemberAttributes.Public;
                    // The base constructor arguments follow a fixed order: key GUID, context id,
                    // node id and construction time.
                    keyConstructor.BaseConstructorArgs.Add(fieldRef);
                    keyConstructor.BaseConstructorArgs.Add(context);
                    keyConstructor.BaseConstructorArgs.Add(nodeId);
                    keyConstructor.BaseConstructorArgs.Add(dateRef);

                    CodeMethodReferenceExpression addFeatureRef = new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), "AddFeature");
                    CodeVariableDeclarationStatement    expiresDeclaration = new CodeVariableDeclarationStatement(typeof(DateTime), "expires");
                    _ = keyConstructor.Statements.Add(expiresDeclaration);

                    foreach (FeatureDefinition fd in def.Features)
                    {
                        // The expiry is written as a round-trip "o" string, and the generated code
                        // parses it back with DateTime.Parse.
                        expiresDeclaration.InitExpression = new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(DateTime)), "Parse", new CodePrimitiveExpression(fd.Expires.ToString("o")));
                        ftrRef1 = new CodeFieldReferenceExpression(new CodeTypeReferenceExpression("FeatureType"), fd.FeatureType.ToString());
                        countRef = new CodePrimitiveExpression(fd.Count);
                        // The volatility flag is true only for FeatureType.Volatile. AddFeature
                        // receives, in order, the type name, the FeatureType member, expires,
                        // true, the count and this flag.
                        volatileRef = new CodePrimitiveExpression(fd.FeatureType == FeatureType.Volatile);

                        CodeMethodInvokeExpression    keyFeature = new CodeMethodInvokeExpression(addFeatureRef, new CodePrimitiveExpression(fd.TypeName), ftrRef1, new CodeVariableReferenceExpression("expires"), onRef, countRef, volatileRef);
                        _ = keyConstructor.Statements.Add(keyFeature);
                    }

                    _ = keyClass.Members.Add(keyConstructor);
                    _ = ns.Types.Add(keyClass);

                }

                // buildGeneratedCode throws on any compiler error, so SetGenerated and Save run
                // only once the assembly has been written.
                string    generatedAssemblyPath = buildGeneratedCode(assemblyPath, ccu);
                lkf.SetGenerated();
                lkf.Save();

                return generatedAssemblyPath;

            }
            catch (Exception x)
            {
                // Every failure, including compiler errors, surfaces as this wrapper, with the
                // cause in InnerException.
                throw new Exception("Failed to generate license file!", x);
            }

        }

        /// <summary>
        /// Compiles the DOM with the C# v4.0 toolset to assemblyPath on disk and strong-name signs
        /// the output from a key container.
        /// </summary>
        private static string buildGeneratedCode(string assemblyPath, CodeCompileUnit code)
        {

            if (_log.IsDebugEnabled) _log.DebugFormat("building assembly, root path: {0}", AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                Dictionary<string, string>    providerOpts = new Dictionary<string, string>
                {
                    { "CompilerVersion", "v4.0" }
                };
                CSharpCodeProvider    provider = new CSharpCodeProvider(providerOpts);
                CompilerParameters    compOpts = new CompilerParameters();
                string assemblyLocation = typeof(KeyGenerator).Assembly.Location;
                compOpts.ReferencedAssemblies.Add(assemblyLocation);
                compOpts.ReferencedAssemblies.Add("System.dll");
                compOpts.OutputAssembly = assemblyPath;
                compOpts.GenerateInMemory = false;
                // Takes the container name from appSettings, using a built-in default when the key
                // is absent. Quotes are stripped so the value cannot close the quoted
                // /keycontainer argument early.
                var    jagSigningKeyContainer = ConfigurationManager.AppSettings["jaguar.signingkeycontainer"];
                if (jagSigningKeyContainer == null) jagSigningKeyContainer = "JagCodeSigning";
                compOpts.CompilerOptions = string.Format("/keycontainer:\"{0}\"", jagSigningKeyContainer.Replace("\"", string.Empty));
                CompilerResults    res = provider.CompileAssemblyFromDom(compOpts, code);
                // Collects every compiler message into one text, for example "2 Errors:" followed
                // by one "Line: n - text" entry each; warnings alone do not fail the build.
                if (res.Errors.HasErrors)
                {
                    string errs = "";
                    errs = res.Errors.Count.ToString() + " Errors:";

                    for (int i = 0; i < res.Errors.Count; i++)
                    {
                        errs = errs + "\r\nLine: " + res.Errors[i].Line.ToString() + " - " + res.Errors[i].ErrorText;
                    }
                    throw new Exception(errs);
                }
                return res.PathToAssembly;
            }
            catch (Exception x)
            {
                throw new Exception("Error while trying to build generated code.", x);
            }
        }

        /// <summary>
        /// Source-text variant: compiles C# text with the default compiler settings, references the
        /// library by file name rather than by path, and applies no signing option.
        /// </summary>
        private static string buildGeneratedCode(string assemblyPath, StringBuilder code)
        {
            try
            {
                CSharpCodeProvider    provider = new CSharpCodeProvider();
                CompilerParameters    compOpts = new CompilerParameters();
                compOpts.ReferencedAssemblies.Add("RalmeNex.Licensing.dll");
                compOpts.ReferencedAssemblies.Add("System.dll");
                compOpts.OutputAssembly = assemblyPath;
                compOpts.GenerateInMemory = false;
                CompilerResults    res = provider.CompileAssemblyFromSource(compOpts, code.ToString());
                if (res.Errors.HasErrors)
                {
                    string errs = "";
                    errs = res.Errors.Count.ToString() + " Errors:";

                    for (int i = 0; i < res.Errors.Count; i++)
                    {
                        errs = errs + "\r\nLine: " + res.Errors[i].Line.ToString() + " - " + res.Errors[i].ErrorText;
                    }
                    throw new Exception(errs);
                }
                return res.PathToAssembly;
            }
            catch (Exception x)
            {
                throw new Exception("Error while trying to build generated code.", x);
            }
        }

        /// <summary>
        /// log4net logger used for debug output of the base directory during builds.
        /// </summary>
        private static ILog    _log = LogManager.GetLogger(typeof(KeyGenerator));

    }

}
