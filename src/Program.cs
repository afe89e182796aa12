/*
 * Hosts the e-mail back end: loads the Office 365 settings, registers a PostgreSQL EF Core
 * context, the int-keyed e-mail client, MVC, Razor Pages and header sign-in, then creates the
 * schema before serving. The public partial Program lets WebApplicationFactory<Program> start it.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Talrenia.EmailNote.Data;
using Talrenia.EmailNote.SMTP.DependencyInjection;
using Talrenia.EmailNote.SMTP.Helpers;
using Talrenia.EmailNote.SMTP.OAuth;
using Talrenia.EmailNote.SMTP.Stubs;

var builder = WebApplication.CreateBuilder(args);

O365Settings.LoadConfigSettings(builder.Configuration);

builder.Services.AddDbContext<EmailNoteDbContext>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("EmailNote")));
// Resolves the interface to the same scoped context instance, so both share one change tracker.
builder.Services.AddScoped<IEmailNoteDbContext<int>>(sp => sp.GetRequiredService<EmailNoteDbContext>());
builder.Services.AddEmailClient<int, EmailClient<int>>();
builder.Services.AddControllersWithViews();
builder.Services.AddRazorPages();
builder.Services.AddAuthentication(HeaderAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, HeaderAuthenticationHandler>(HeaderAuthenticationHandler.SchemeName, null);

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database is absent.
    scope.ServiceProvider.GetRequiredService<EmailNoteDbContext>().Database.EnsureCreated();
}

app.UseAuthentication();
app.MapControllerRoute("default", "{controller}/{action=Index}/{id?}");
app.MapRazorPages();

app.Run();

public partial class Program
{
}
