' Avvia l'agente locale di BelroNia (node.exe asso-agent.mjs nella propria cartella),
' senza finestre e senza attendere. Funziona solo su Windows.
Set shell = CreateObject("WScript.Shell")
cartella = CreateObject("Scripting.FileSystemObject").GetParentFolderName(WScript.ScriptFullName)
shell.CurrentDirectory = cartella
shell.Run """" & cartella & "\node.exe"" """ & cartella & "\asso-agent.mjs""", 0, False
