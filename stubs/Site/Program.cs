/*
 * The example host (a stand-in for the commerce site): registers the platform stand-ins, scans the
 * add-on for its services, calls the add-on's registration, maps the tool endpoints and the
 * sign-in stand-in, and seeds sample data through the platform's own APIs.
 */
using EPiServer.Authorization;
using EPiServer.OptimizelyIdentity;
using EPiServer.ServiceLocation;
using Optimizely.Commerce.Mark.Tools;
using Optimizely.Opal.Tools;

var builder = WebApplication.CreateBuilder(args);

builder.Services.Configure<OptimizelyIdentityOptions>(builder.Configuration.GetSection("OptimizelyIdentity"));
builder.Services.Configure<CommercePolicyOptions>(builder.Configuration.GetSection("CommercePolicy"));
builder.Services.AddCommercePlatform();
builder.Services.AddServiceConfigurations(typeof(Optimizely.Commerce.Mark.Core.Security.CommerceAccessDeniedException).Assembly, typeof(CommerceToolsServiceCollectionExtensions).Assembly);
builder.Services.AddCommerceMarkTools();

var app = builder.Build();

app.MapOpalTools();
app.MapSignInService();
app.MapGraphIndex(() => GraphDocuments.FromCatalog(app.Services));
SampleData.Seed(app.Services);

app.Run();

public partial class Program;
