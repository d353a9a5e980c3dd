using obnora.Models;
using static obnora.Tests.Http;

namespace obnora.Tests.Settings;

// EventsTypeController, NoteCategoryController, NoteTemplateController, TagController, SaleCustomFieldController.
public class ConfigurationTests(ObnoraFactory f) : IClassFixture<ObnoraFactory>
{
    [Fact]
    public async Task Event_types_are_added_listed_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/event-types", new { eventType = "Call", color = "#f00" })).Status);
        // The same type without a color is refused, so color is required.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/event-types", new { eventType = "Call" })).Status);
        var id = f.Db(db => db.EventsTypes.First(e => e.UserId == admin.UserId).Id);
        var (status, body) = await admin.Client.Send(Get, "/api/event-types?page=1&pageSize=5");
        // Only the first post succeeded, so the account holds exactly one event type.
        Assert.Equal((200, 1), (status, body.GetProperty("data").GetProperty("totalCount").GetInt32()));
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/event-types/{id}", new { id, eventType = "Meeting", color = "#0f0" })).Status);
        Assert.Equal("Meeting", f.Db(db => db.EventsTypes.First(e => e.Id == id).EventType));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/event-types/{id}")).Status);
        // A second delete of the same id finds nothing.
        Assert.Equal(404, (await admin.Client.Send(Delete, $"/api/event-types/{id}")).Status);
    }

    [Fact]
    public async Task Note_categories_are_added_listed_renamed_and_deleted()
    {
        var admin = await f.AdminAsync();
        // The random suffix keeps names apart for tests sharing the fixture; the lookup on the
        // next lines filters by name alone.
        var name = "Cat " + Guid.NewGuid().ToString("N")[..6];
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/note-categories", new { name })).Status);
        // Duplicate names are matched without regard to case.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/note-categories", new { name = name.ToUpper() })).Status);
        var id = f.Db(db => db.NoteCategories.First(c => c.Name == name).Id);
        Assert.Equal(200, (await admin.Client.Send(Get, $"/api/note-categories?Name={name}")).Status);
        Assert.Equal(200, (await admin.Client.Send(Get, "/api/note-categories/ddl")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/note-categories/{id}", new { name = name + "!" })).Status);
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/note-categories/{id}")).Status);
        Assert.False(f.Db(db => db.NoteCategories.Any(c => c.Id == id)));
    }

    [Fact]
    public async Task Note_templates_are_added_listed_updated_ordered_and_deleted()
    {
        var admin = await f.AdminAsync();
        // The category is written straight to the database.
        var category = new NoteCategory { Name = "T " + Guid.NewGuid().ToString("N")[..6] };
        f.Db(db => { db.NoteCategories.Add(category); return db.SaveChanges(); });
        var dto = new { name = "Welcome", categoryId = category.Id.ToString(), note = "Hi", accessType = "Personal" };
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/note-templates", dto)).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/note-templates", dto)).Status);
        // A Shared template without teamIds is refused with 409 as well.
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/note-templates", dto with { name = "Shared", accessType = "Shared" })).Status);
        // A category that still holds a template cannot be deleted.
        Assert.Equal(409, (await admin.Client.Send(Delete, $"/api/note-categories/{category.Id}")).Status);
        var id = f.Db(db => db.NoteTemplates.First(t => t.UserId == admin.UserId).Id);
        var (status, body) = await admin.Client.Send(Get, "/api/note-templates");
        Assert.Equal((200, "Welcome"), (status, body.GetProperty("data").GetProperty("paginatedData")[0].GetProperty("name").GetString()));
        Assert.Equal(200, (await admin.Client.Send(Get, "/api/note-templates/ddl")).Status);
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/note-templates/{id}", dto with { note = "Hello" })).Status);
        Assert.Equal("Hello", f.Db(db => db.NoteTemplates.First(t => t.Id == id).Note));
        // The index goes through the note-categories route and is stored per user in
        // UserNoteTemplateSettings, not on the template.
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/note-categories/update-note-template-index?templateId={id}&index=7")).Status);
        Assert.Equal(7, f.Db(db => db.UserNoteTemplateSettings.First(s => s.NoteTemplateId == id).Index));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/note-templates/{id}")).Status);
        Assert.False(f.Db(db => db.NoteTemplates.Any(t => t.Id == id)));
    }

    [Fact]
    public async Task Tags_are_added_listed_renamed_and_deleted()
    {
        var admin = await f.AdminAsync();
        Assert.Equal(200, (await admin.Client.Send(Post, "/api/tags", new { name = "lead" })).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/tags", new { name = "lead" })).Status);
        // An empty name is refused before any duplicate check could apply.
        Assert.Equal(400, (await admin.Client.Send(Post, "/api/tags", new { name = "" })).Status);
        var id = f.Db(db => db.Tags.First(t => t.UserId == admin.UserId).Id);
        var (status, body) = await admin.Client.Send(Get, "/api/tags");
        // Tags come nested as data.data.tags.
        Assert.Equal((200, "lead"), (status, body.GetProperty("data").GetProperty("data").GetProperty("tags")[0].GetProperty("name").GetString()));
        Assert.Equal(id, (await admin.Client.Send(Get, "/api/tags/all")).Body.GetProperty("data")[0].GetProperty("id").GetGuid());
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/tags/{id}", new { id, name = "prospect" })).Status);
        Assert.Equal("prospect", f.Db(db => db.Tags.First(t => t.Id == id).Name));
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/tags/{id}")).Status);
        Assert.False(f.Db(db => db.Tags.Any(t => t.Id == id)));
    }

    [Fact]
    public async Task Custom_fields_are_added_read_updated_and_deleted()
    {
        var admin = await f.AdminAsync();
        var field = new { fieldName = "Budget", fieldType = "Number", isRequired = true, fieldFor = "Product" };
        // This create answers 201, where the other settings answer 200.
        Assert.Equal(201, (await admin.Client.Send(Post, "/api/custom-fields-configuration", field)).Status);
        Assert.Equal(409, (await admin.Client.Send(Post, "/api/custom-fields-configuration", field)).Status);
        // A Product field also gets a display-field row named after it.
        Assert.True(f.Db(db => db.ProductDisplayFields.Any(d => d.UserId == admin.UserId && d.Name == "Budget")));
        var id = f.Db(db => db.CustomFieldProducts.First(c => c.UserId == admin.UserId).Id);
        var all = (await admin.Client.Send(Get, "/api/custom-fields-configuration?customFieldFor=Product")).Body.GetProperty("data");
        Assert.Equal(("Budget", 1), (all.GetProperty("salesCustomFieldsList")[0].GetProperty("fieldName").GetString(), all.GetProperty("totalCustomFields").GetInt32()));
        var one = (await admin.Client.Send(Get, $"/api/custom-fields-configuration/{id}")).Body.GetProperty("data");
        Assert.Equal(("Budget", "Product"), (one.GetProperty("fieldName").GetString(), one.GetProperty("fieldFor").GetString()));
        Assert.Equal(200, (await admin.Client.Send(Put, $"/api/custom-fields-configuration/{id}", field with { fieldName = "Budget max" })).Status);
        // Renaming the field renames its display-field row too.
        Assert.Equal("Budget max", f.Db(db => db.ProductDisplayFields.First(d => d.UserId == admin.UserId).Name));
        // customFieldType selects which field table the id is looked up in.
        Assert.Equal(200, (await admin.Client.Send(Delete, $"/api/custom-fields-configuration/{id}?customFieldType=Product")).Status);
        Assert.False(f.Db(db => db.CustomFieldProducts.Any(c => c.Id == id)));
    }
}
