<%@ Application Inherits="Example.ExampleApplication" Language="C#" %>
