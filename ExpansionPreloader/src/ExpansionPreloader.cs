/*
 * Rewrites Photon's ContactTrigger type discovery in Assembly-CSharp.dll at preload time, so its
 * one Assembly.GetTypes() call goes to RatpackExpansion.GetLoadableTypes in a plugin DLL instead.
 * It throws rather than patching unless it finds exactly one such call and exactly one plugin
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
public static class ExpansionPreloader {
 public static IEnumerable<string> TargetDLLs=>new[]{"Assembly-CSharp.dll"};
 public static void Patch(Mono.Cecil.AssemblyDefinition assembly) {
  var target=assembly.MainModule.Types.Single(t=>t.FullName=="Photon.Pun.Simple.ContactTrigger")
   .Methods.Single(m=>m.Name=="FindDerivedTypesFromAssembly");
  var callvirt=target.Body.Instructions.Where(i=>i.OpCode==Mono.Cecil.Cil.OpCodes.Callvirt&&i.Operand is Mono.Cecil.MethodReference m&&m.FullName=="System.Type[] System.Reflection.Assembly::GetTypes()").ToArray();
  // Requiring exactly one match stops the rewrite from touching a method body with an unexpected
  // shape.
  if(callvirt.Length!=1) throw new InvalidOperationException("Unexpected Photon type discovery; refusing an unverified patch.");
  var paths=Directory.GetFiles(Paths.PluginPath,"RatpackExpansion.dll",SearchOption.AllDirectories);
  if(paths.Length!=1) throw new InvalidOperationException("Expected one RatpackExpansion.dll");
  using var plugin=Mono.Cecil.AssemblyDefinition.ReadAssembly(paths[0]);
  var helper=plugin.MainModule.Types.Single(t=>t.Name=="RatpackExpansion").Methods.Single(m=>m.Name=="GetLoadableTypes");
  // The Assembly already on the evaluation stack stays in place and becomes the helper's argument.
  callvirt[0].OpCode=Mono.Cecil.Cil.OpCodes.Call;
  // Importing adds a reference in the patched module, so the method resolves after the plugin file
  // is disposed.
  callvirt[0].Operand=assembly.MainModule.ImportReference(helper);
  Logger.CreateLogSource("Ratpack Expansion Setup").LogInfo("Patched Photon contact discovery to retain loadable optional types.");
 }
}
