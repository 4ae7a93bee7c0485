/*
 * Named constants for module and widget types, numbered implicitly from zero in declaration order,
 * so inserting or reordering members changes the integers exchanged as JSON.
 */
namespace Zalnomex.API.Client.Enum
{
    public enum ModuleKind
    {
        Dashboard,
        File,
        Blog,
        People,
        Project,
        Calendar
    }
    public enum WidgetKind
    {
        Custom,
        FileActivity,
        BlogActivity,
        UsefulLinks,
        Chart,
        RoomTree,
        Project,
        Calendar,
        Documents,
        People,
        Extension,
        Form,
        FormRelative,
        Gallery,
        ToDoList
    }
}
