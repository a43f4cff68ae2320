' Stand-in for the host CMS: its translation look-up. Visual Basic, since C# cannot name a method
' like its class. The stand-in has no translations of its own: every text stands in its own words.
Namespace Dynamicweb.SystemTools
    Public Class Translate
        Public Shared Function Translate(text As String, languageId As Integer) As String
            Return text
        End Function
    End Class
End Namespace
