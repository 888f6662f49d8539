/*
 * Builds the default CLI app, runs it on the arguments and returns its exit code.
 */
using LanleNo.Cli;

return await CliApp.CreateDefault().RunAsync(args);
