// The viewer's part, in short: loads a plug-in DLL as the comment viewer does, creates it and runs one job.
// HostExample PLUGIN_DLL [urls MOVIEID TAG KEYWORD | comment MOVIEID | movie MOVIEID | login ACCOUNT PASSWORD | update]
using System;
using System.Linq;
using System.Reflection;
using CommentPlugin;

// Takes the first exported type that implements CommentIPlugin. First throws if there is none, and
// CreateInstance needs a public parameterless constructor.
var type = Assembly.LoadFrom(args[0]).GetExportedTypes().First(t => typeof(CommentIPlugin).IsAssignableFrom(t));
var plugin = (CommentIPlugin)Activator.CreateInstance(type);
// Given only the DLL path, the default branch prints the plug-in's fixed properties.
switch (args.Length > 1 ? args[1] : "")
{
    case "urls":
        Console.WriteLine(plugin.MovieURL(args[2]) + "\n" + plugin.TagURL(args[3]) + "\n" + plugin.SearchURL(args[4]));
        break;
    case "comment":
        Console.WriteLine(await plugin.GetCommentAsync(args[2], plugin.limit));
        break;
    case "movie":
        Console.WriteLine((await plugin.GetMovieInfoAsync(args[2])).OuterXml);
        break;
    case "login":
        plugin.account = args[2];
        plugin.password = args[3];
        // A null result prints as "ok". The tests expect null for a correct account and password.
        Console.WriteLine(await plugin.LoginAsync() ?? "ok");
        break;
    case "update":
        Console.WriteLine(await plugin.CheckUpdateAsync());
        break;
    default:
        Console.WriteLine($"siteName: {plugin.siteName}\nviewName: {plugin.viewName}\nfileTag: {plugin.fileTag}\nsiteURL: {plugin.siteURL}");
        Console.WriteLine($"canAppend: {plugin.canAppend}\ncanLimit: {plugin.canLimit}\nneedLogin: {plugin.needLogin}\nneedCaptcha: {plugin.needCaptcha}");
        Console.WriteLine($"needCaptcha_Get: {plugin.needCaptcha_Get}\nneedCaptcha_Post: {plugin.needCaptcha_Post}\nneedCaptcha_MovieInfo: {plugin.needCaptcha_MovieInfo}");
        break;
}
