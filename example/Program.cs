// The shortest host site that starts the add-on, on the stand-in CMS of stubs/.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCmsStandIn();
builder.Services.AddCmsCmpPublishing();
builder.Services.AddControllers();

var app = builder.Build();
ExampleContent.Seed(app.Services);
app.UseRouting();
app.UseAuthentication();
app.UseCmsCmpPublishingPreviewLinks();
app.UseAuthorization();
app.MapControllers();
app.MapCmsStandIn();
app.Run();

public partial class Program;
