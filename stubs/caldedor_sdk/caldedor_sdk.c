/*
 * Stands in for the scan-platform SDK's native C API (caldedor_sdk_c_api.dll), the client of a
 * scan-platform server that can't be had here. It implements every function that the C# wrapper
 * in Caldedor/src imports, and answers from a local data file named by a file:// URL instead
 * of a server: Client_session_create("file://<path>") reads <path> (relative to the working
 * directory), a data file or a folder of them, and the handlers answer from it through their
 * callbacks, called from the request calls themselves; only the parts of a node just shown come a
 * moment after the call, from another thread, as the server's answer would.
 *
 * Data format: a text file, one "key value" pair a line; '#' starts a comment line. The keys
 * user, project, taglist, tag, workzone, scan, model, material and part open a record (their value
 * is the record's id; a material has none); the other keys set a field of the record opened last.
 * A field that is not given is absent (the accessor returns NULL). See the README section on the
 * example for the keys of each record.
 *
 * Handles are pointers into the loaded data, valid while the session lives. Optional values are
 * NULL or a pointer to the value; lists are read with X(h), X_list_size, X_list_at; setters copy.
 * Build: cc -shared -fPIC -o caldedor_sdk_c_api.dll caldedor_sdk.c
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dirent.h>
#include <sys/stat.h>
#include <time.h>

#define API __attribute__((visibility("default")))

/* Error codes: the order of Caldedor.Viewer.Error in the wrapper. */
enum {
    ERR_PROJECT_READING = 0, ERR_MESH_DECODING = 1, ERR_WORKZONE_READING = 2, ERR_UNKNOWN = 3,
    ERR_TAG_READING = 4, ERR_NOT_FOUND = 5, ERR_SCENE_FILE_NOT_FOUND = 6,
    ERR_SCENE_MODIFICATION_TOO_OLD = 7, ERR_UNKNOWN_NODE = 8, ERR_WORKZONE_NOT_OPENED = 9,
    ERR_FILE_CORRUPTED_OR_MISSING = 10
};

enum { NODE_WORKZONE = 0, NODE_SCAN = 1, NODE_MODEL = 2 };

/* ---------------------------------------------------------------- plain values */

typedef struct { double x, y, z; } Translation;
typedef struct { double x, y, z, w; } Quaternion;
typedef struct { float x, y, z; } Vec3f;
typedef struct { uint8_t r, g, b; } ColorByte;
typedef struct { float r, g, b; } ColorFloat;
typedef struct { float min[3], max[3]; } BoundingBox;
typedef struct { double min[3], max[3]; } BoundingBoxDouble;
typedef struct { Vec3f center; Quaternion rotation; Vec3f scale; } OrientedBoundingBox;
typedef struct { Translation center; Quaternion rotation; Translation scale; } OrientedBoundingBoxDouble;
typedef struct { Quaternion quaternion; Translation translation; } Pose;
typedef struct { int32_t year, month, day, hours, minutes, seconds; } DateTime;

/* A growable list of pointers. */
typedef struct { void **items; uint32_t size, capacity; } List;

static void list_add(List *list, void *item)
{
    if (list->size == list->capacity) {
        list->capacity = list->capacity ? list->capacity * 2 : 8;
        list->items = realloc(list->items, list->capacity * sizeof(void *));
    }
    list->items[list->size++] = item;
}

static void *list_at(const List *list, uint32_t index)
{
    return (list && index < list->size) ? list->items[index] : NULL;
}

static uint32_t list_size(const List *list)
{
    return list ? list->size : 0;
}

typedef struct { uint32_t *values; uint32_t size, capacity; } UIntList;

static void uint_list_add(UIntList *list, uint32_t value)
{
    if (list->size == list->capacity) {
        list->capacity = list->capacity ? list->capacity * 2 : 16;
        list->values = realloc(list->values, list->capacity * sizeof(uint32_t));
    }
    list->values[list->size++] = value;
}

/* ---------------------------------------------------------------- records */

typedef struct {
    char *id, *first_name, *last_name, *company, *title, *email, *avatar_uri;
    List account_ids;
} User;

typedef struct { char *id, *name; } Project;

typedef struct { char *id, *name; } MetadataDefinition;
typedef struct { char *name, *value; } CustomField;
typedef struct { char *id, *value; } Metadata;

typedef struct {
    char *project_id, *workzone_id, *id, *created_by, *updated_by, *name, *description;
    DateTime created_at, updated_at;
    ColorByte *color;
    bool *pending;
    List *metadata_definitions;
} TagList;

typedef struct {
    Translation *position, *target, *rotation;
    char *view_direction, *camera_type;
    Quaternion *rotation_quaternion;
    double *fov, *overview_scale;
    bool *ortho;
} CameraState;

typedef struct {
    char *id, *tag_list_id, *created_by, *updated_by, *data_id;
    DateTime created_at, updated_at;
    char *sub_id, *name, *tag_class, *functional_system, *description, *url, *nature;
    BoundingBoxDouble *bounding_box;
    OrientedBoundingBoxDouble *oriented_bounding_box;
    List *model;
    CameraState *camera_state;
    double *unit, *confidence;
    List *scan_uuids;
    bool *needs_validation;
    List *custom_fields;
    List *metadata;
} Tag;

typedef struct {
    ColorFloat *ambient, *diffuse, *specular;
    float *specular_exponent, *shininess, *specular_roughness, *transparency;
} Material;

typedef struct {
    Vec3f position;
    ColorByte *color;
    uint16_t *intensity;
    Vec3f *normal;
} Vertex;

typedef struct {
    const char *mesh_id;
    uint32_t id, color_id, primitive_type;
    int32_t lod;
    List vertices;
    UIntList primitive_indices;
    uint32_t *material_id;
    uint32_t index; /* position among the session's parts */
} MeshPart;

typedef struct {
    uint32_t height, width;
    float azimuth_left, azimuth_right, elevation_bottom, elevation_top;
} PanoramicImage;

typedef struct Node {
    uintptr_t type;
    char *id, *name, *project_id, *parent_id;
    struct Node *parent;
    List children;
    /* scans and models */
    Pose original_pose;
    Pose *current_pose;
    char *creation_date, *modification_date;
    BoundingBox bounding_box;
    PanoramicImage panoramic_image;
    List materials;
    List parts;
    uint32_t index; /* position among the session's nodes */
} Node;

typedef struct {
    volatile int references;
    char *load_error; /* why the data could not be read, or NULL */
    List users, projects, tag_lists, tags, nodes, parts;
} ClientSession;

/* ---------------------------------------------------------------- reading the data file */

static char *copy_string(const char *text)
{
    size_t length = strlen(text);
    char *copy = malloc(length + 1);
    memcpy(copy, text, length + 1);
    return copy;
}

static void *new_value(size_t size)
{
    return calloc(1, size);
}

static DateTime parse_date_time(const char *text)
{
    DateTime value = {0};
    sscanf(text, "%d-%d-%dT%d:%d:%d", &value.year, &value.month, &value.day,
           &value.hours, &value.minutes, &value.seconds);
    return value;
}

static bool parse_bool(const char *text)
{
    return strcmp(text, "true") == 0 || strcmp(text, "1") == 0;
}

static Translation parse_translation(const char *text)
{
    Translation value = {0};
    sscanf(text, "%lf %lf %lf", &value.x, &value.y, &value.z);
    return value;
}

static Quaternion parse_quaternion(const char *text)
{
    Quaternion value = {0, 0, 0, 1};
    sscanf(text, "%lf %lf %lf %lf", &value.x, &value.y, &value.z, &value.w);
    return value;
}

/* "qx qy qz qw tx ty tz" */
static Pose parse_pose(const char *text)
{
    Pose value = {{0, 0, 0, 1}, {0, 0, 0}};
    sscanf(text, "%lf %lf %lf %lf %lf %lf %lf", &value.quaternion.x, &value.quaternion.y,
           &value.quaternion.z, &value.quaternion.w, &value.translation.x, &value.translation.y,
           &value.translation.z);
    return value;
}

static ColorFloat *parse_color_float(const char *text)
{
    ColorFloat *value = new_value(sizeof(ColorFloat));
    sscanf(text, "%f %f %f", &value->r, &value->g, &value->b);
    return value;
}

static ColorByte *parse_color_byte(const char *text)
{
    unsigned r = 0, g = 0, b = 0;
    ColorByte *value = new_value(sizeof(ColorByte));
    sscanf(text, "%u %u %u", &r, &g, &b);
    value->r = (uint8_t)r;
    value->g = (uint8_t)g;
    value->b = (uint8_t)b;
    return value;
}

static float *parse_float(const char *text)
{
    float *value = new_value(sizeof(float));
    *value = strtof(text, NULL);
    return value;
}

static double *parse_double(const char *text)
{
    double *value = new_value(sizeof(double));
    *value = strtod(text, NULL);
    return value;
}

static bool *parse_bool_value(const char *text)
{
    bool *value = new_value(sizeof(bool));
    *value = parse_bool(text);
    return value;
}

static BoundingBoxDouble *parse_bounding_box_double(const char *text)
{
    BoundingBoxDouble *value = new_value(sizeof(BoundingBoxDouble));
    sscanf(text, "%lf %lf %lf %lf %lf %lf", &value->min[0], &value->min[1], &value->min[2],
           &value->max[0], &value->max[1], &value->max[2]);
    return value;
}

/* Splits "first rest of line" into its first word and the rest. */
static char *split_word(char *text, char **rest)
{
    char *end = text;
    while (*end && *end != ' ' && *end != '\t')
        end++;
    if (*end) {
        *end++ = '\0';
        while (*end == ' ' || *end == '\t')
            end++;
    }
    *rest = end;
    return text;
}

static List *ensure_list(List **list)
{
    if (!*list)
        *list = new_value(sizeof(List));
    return *list;
}

static CameraState *ensure_camera_state(Tag *tag)
{
    if (!tag->camera_state)
        tag->camera_state = new_value(sizeof(CameraState));
    return tag->camera_state;
}

/* The record that the field lines set. */
enum { REC_NONE, REC_USER, REC_PROJECT, REC_TAG_LIST, REC_TAG, REC_NODE, REC_MATERIAL, REC_PART };

typedef struct {
    ClientSession *session;
    int record;
    void *current;
    Node *mesh;          /* the scan or model that materials and parts belong to */
    int line_number;
} Reader;

static void read_vertex(MeshPart *part, char *text)
{
    Vertex *vertex = new_value(sizeof(Vertex));
    char *rest;
    sscanf(text, "%f %f %f", &vertex->position.x, &vertex->position.y, &vertex->position.z);
    /* skip the three coordinates, then read the optional "normal", "color", "intensity" groups */
    for (int i = 0; i < 3 && *text; i++)
        split_word(text, &rest), text = rest;
    while (*text) {
        char *word = split_word(text, &rest);
        text = rest;
        if (strcmp(word, "normal") == 0) {
            vertex->normal = new_value(sizeof(Vec3f));
            sscanf(text, "%f %f %f", &vertex->normal->x, &vertex->normal->y, &vertex->normal->z);
            for (int i = 0; i < 3 && *text; i++)
                split_word(text, &rest), text = rest;
        } else if (strcmp(word, "color") == 0) {
            vertex->color = parse_color_byte(text);
            for (int i = 0; i < 3 && *text; i++)
                split_word(text, &rest), text = rest;
        } else if (strcmp(word, "intensity") == 0) {
            vertex->intensity = new_value(sizeof(uint16_t));
            *vertex->intensity = (uint16_t)strtoul(text, NULL, 10);
            split_word(text, &rest), text = rest;
        }
    }
    list_add(&part->vertices, vertex);
}

static void read_indices(MeshPart *part, const char *text)
{
    char *end;
    for (;;) {
        unsigned long value = strtoul(text, &end, 10);
        if (end == text)
            break;
        uint_list_add(&part->primitive_indices, (uint32_t)value);
        text = end;
    }
}

static bool read_user_field(User *user, const char *key, char *value)
{
    if (strcmp(key, "first_name") == 0) user->first_name = copy_string(value);
    else if (strcmp(key, "last_name") == 0) user->last_name = copy_string(value);
    else if (strcmp(key, "company") == 0) user->company = copy_string(value);
    else if (strcmp(key, "title") == 0) user->title = copy_string(value);
    else if (strcmp(key, "email") == 0) user->email = copy_string(value);
    else if (strcmp(key, "avatar_uri") == 0) user->avatar_uri = copy_string(value);
    else if (strcmp(key, "account_id") == 0) list_add(&user->account_ids, copy_string(value));
    else return false;
    return true;
}

static bool read_tag_list_field(TagList *tagList, const char *key, char *value)
{
    char *rest;
    if (strcmp(key, "project_id") == 0) tagList->project_id = copy_string(value);
    else if (strcmp(key, "workzone_id") == 0) tagList->workzone_id = copy_string(value);
    else if (strcmp(key, "created_at") == 0) tagList->created_at = parse_date_time(value);
    else if (strcmp(key, "created_by") == 0) tagList->created_by = copy_string(value);
    else if (strcmp(key, "updated_at") == 0) tagList->updated_at = parse_date_time(value);
    else if (strcmp(key, "updated_by") == 0) tagList->updated_by = copy_string(value);
    else if (strcmp(key, "name") == 0) tagList->name = copy_string(value);
    else if (strcmp(key, "description") == 0) tagList->description = copy_string(value);
    else if (strcmp(key, "color") == 0) tagList->color = parse_color_byte(value);
    else if (strcmp(key, "pending") == 0) tagList->pending = parse_bool_value(value);
    else if (strcmp(key, "metadata_definition") == 0) {
        /* "metadata_definition <id> <name>" */
        MetadataDefinition *definition = new_value(sizeof(MetadataDefinition));
        definition->id = copy_string(split_word(value, &rest));
        definition->name = copy_string(rest);
        list_add(ensure_list(&tagList->metadata_definitions), definition);
    }
    else return false;
    return true;
}

static bool read_tag_field(Tag *tag, const char *key, char *value)
{
    char *rest;
    if (strcmp(key, "tag_list_id") == 0) tag->tag_list_id = copy_string(value);
    else if (strcmp(key, "created_at") == 0) tag->created_at = parse_date_time(value);
    else if (strcmp(key, "created_by") == 0) tag->created_by = copy_string(value);
    else if (strcmp(key, "updated_at") == 0) tag->updated_at = parse_date_time(value);
    else if (strcmp(key, "updated_by") == 0) tag->updated_by = copy_string(value);
    else if (strcmp(key, "data_id") == 0) tag->data_id = copy_string(value);
    else if (strcmp(key, "sub_id") == 0) tag->sub_id = copy_string(value);
    else if (strcmp(key, "name") == 0) tag->name = copy_string(value);
    else if (strcmp(key, "bounding_box") == 0) tag->bounding_box = parse_bounding_box_double(value);
    else if (strcmp(key, "oriented_bounding_box") == 0) {
        /* "cx cy cz qx qy qz qw sx sy sz" */
        OrientedBoundingBoxDouble *box = new_value(sizeof(OrientedBoundingBoxDouble));
        sscanf(value, "%lf %lf %lf %lf %lf %lf %lf %lf %lf %lf", &box->center.x, &box->center.y,
               &box->center.z, &box->rotation.x, &box->rotation.y, &box->rotation.z,
               &box->rotation.w, &box->scale.x, &box->scale.y, &box->scale.z);
        tag->oriented_bounding_box = box;
    }
    else if (strcmp(key, "model_box") == 0)
        list_add(ensure_list(&tag->model), parse_bounding_box_double(value));
    else if (strcmp(key, "class") == 0) tag->tag_class = copy_string(value);
    else if (strcmp(key, "camera_position") == 0) {
        CameraState *state = ensure_camera_state(tag);
        state->position = new_value(sizeof(Translation));
        *state->position = parse_translation(value);
    }
    else if (strcmp(key, "camera_target") == 0) {
        CameraState *state = ensure_camera_state(tag);
        state->target = new_value(sizeof(Translation));
        *state->target = parse_translation(value);
    }
    else if (strcmp(key, "camera_rotation") == 0) {
        CameraState *state = ensure_camera_state(tag);
        state->rotation = new_value(sizeof(Translation));
        *state->rotation = parse_translation(value);
    }
    else if (strcmp(key, "camera_view_direction") == 0)
        ensure_camera_state(tag)->view_direction = copy_string(value);
    else if (strcmp(key, "camera_rotation_quaternion") == 0) {
        CameraState *state = ensure_camera_state(tag);
        state->rotation_quaternion = new_value(sizeof(Quaternion));
        *state->rotation_quaternion = parse_quaternion(value);
    }
    else if (strcmp(key, "camera_fov") == 0) ensure_camera_state(tag)->fov = parse_double(value);
    else if (strcmp(key, "camera_overview_scale") == 0)
        ensure_camera_state(tag)->overview_scale = parse_double(value);
    else if (strcmp(key, "camera_ortho") == 0) ensure_camera_state(tag)->ortho = parse_bool_value(value);
    else if (strcmp(key, "camera_type") == 0) ensure_camera_state(tag)->camera_type = copy_string(value);
    else if (strcmp(key, "unit") == 0) tag->unit = parse_double(value);
    else if (strcmp(key, "functional_system") == 0) tag->functional_system = copy_string(value);
    else if (strcmp(key, "description") == 0) tag->description = copy_string(value);
    else if (strcmp(key, "url") == 0) tag->url = copy_string(value);
    else if (strcmp(key, "confidence") == 0) tag->confidence = parse_double(value);
    else if (strcmp(key, "scan_uuid") == 0) list_add(ensure_list(&tag->scan_uuids), copy_string(value));
    else if (strcmp(key, "needs_validation") == 0) tag->needs_validation = parse_bool_value(value);
    else if (strcmp(key, "nature") == 0) tag->nature = copy_string(value);
    else if (strcmp(key, "custom_field") == 0) {
        /* "custom_field <name> <value>" */
        CustomField *field = new_value(sizeof(CustomField));
        field->name = copy_string(split_word(value, &rest));
        field->value = copy_string(rest);
        list_add(ensure_list(&tag->custom_fields), field);
    }
    else if (strcmp(key, "metadata") == 0) {
        /* "metadata <id> <value>" */
        Metadata *metadata = new_value(sizeof(Metadata));
        metadata->id = copy_string(split_word(value, &rest));
        metadata->value = copy_string(rest);
        list_add(ensure_list(&tag->metadata), metadata);
    }
    else return false;
    return true;
}

static bool read_node_field(Node *node, const char *key, char *value)
{
    if (strcmp(key, "name") == 0) node->name = copy_string(value);
    else if (strcmp(key, "project_id") == 0) node->project_id = copy_string(value);
    else if (strcmp(key, "parent_id") == 0) node->parent_id = copy_string(value);
    else if (node->type == NODE_WORKZONE) return false;
    else if (strcmp(key, "original_pose") == 0) node->original_pose = parse_pose(value);
    else if (strcmp(key, "current_pose") == 0) {
        node->current_pose = new_value(sizeof(Pose));
        *node->current_pose = parse_pose(value);
    }
    else if (strcmp(key, "creation_date") == 0) node->creation_date = copy_string(value);
    else if (strcmp(key, "modification_date") == 0) node->modification_date = copy_string(value);
    else if (strcmp(key, "bounding_box") == 0) {
        BoundingBox *box = &node->bounding_box;
        sscanf(value, "%f %f %f %f %f %f", &box->min[0], &box->min[1], &box->min[2],
               &box->max[0], &box->max[1], &box->max[2]);
    }
    else if (strcmp(key, "panoramic_image") == 0 && node->type == NODE_SCAN) {
        /* "height width azimuth_left azimuth_right elevation_bottom elevation_top" */
        PanoramicImage *image = &node->panoramic_image;
        sscanf(value, "%u %u %f %f %f %f", &image->height, &image->width, &image->azimuth_left,
               &image->azimuth_right, &image->elevation_bottom, &image->elevation_top);
    }
    else return false;
    return true;
}

static bool read_material_field(Material *material, const char *key, char *value)
{
    if (strcmp(key, "ambient") == 0) material->ambient = parse_color_float(value);
    else if (strcmp(key, "diffuse") == 0) material->diffuse = parse_color_float(value);
    else if (strcmp(key, "specular") == 0) material->specular = parse_color_float(value);
    else if (strcmp(key, "specular_exponent") == 0) material->specular_exponent = parse_float(value);
    else if (strcmp(key, "shininess") == 0) material->shininess = parse_float(value);
    else if (strcmp(key, "specular_roughness") == 0) material->specular_roughness = parse_float(value);
    else if (strcmp(key, "transparency") == 0) material->transparency = parse_float(value);
    else return false;
    return true;
}

static bool read_part_field(MeshPart *part, const char *key, char *value)
{
    if (strcmp(key, "color_id") == 0) part->color_id = (uint32_t)strtoul(value, NULL, 10);
    else if (strcmp(key, "lod") == 0) part->lod = (int32_t)strtol(value, NULL, 10);
    else if (strcmp(key, "primitive") == 0) part->primitive_type = strcmp(value, "lines") == 0 ? 1 : 0;
    else if (strcmp(key, "material_id") == 0) {
        part->material_id = new_value(sizeof(uint32_t));
        *part->material_id = (uint32_t)strtoul(value, NULL, 10);
    }
    else if (strcmp(key, "vertex") == 0) read_vertex(part, value);
    else if (strcmp(key, "indices") == 0) read_indices(part, value);
    else return false;
    return true;
}

static void set_error(ClientSession *session, const char *format, const char *path, int line)
{
    if (session->load_error)
        return;
    session->load_error = malloc(strlen(format) + strlen(path) + 32);
    sprintf(session->load_error, format, path, line);
}

static Node *find_node(ClientSession *session, const char *id)
{
    for (uint32_t i = 0; i < session->nodes.size; i++) {
        Node *node = session->nodes.items[i];
        if (node->id && id && strcmp(node->id, id) == 0)
            return node;
    }
    return NULL;
}

static void read_line(Reader *reader, char *line, const char *path)
{
    ClientSession *session = reader->session;
    char *value;
    char *key = split_word(line, &value);
    size_t length = strlen(value);
    while (length && (value[length - 1] == ' ' || value[length - 1] == '\t'))
        value[--length] = '\0';

    if (strcmp(key, "user") == 0) {
        User *user = new_value(sizeof(User));
        user->id = copy_string(value);
        list_add(&session->users, user);
        reader->record = REC_USER, reader->current = user;
    } else if (strcmp(key, "project") == 0) {
        Project *project = new_value(sizeof(Project));
        project->id = copy_string(value);
        list_add(&session->projects, project);
        reader->record = REC_PROJECT, reader->current = project;
    } else if (strcmp(key, "taglist") == 0) {
        TagList *tagList = new_value(sizeof(TagList));
        tagList->id = copy_string(value);
        list_add(&session->tag_lists, tagList);
        reader->record = REC_TAG_LIST, reader->current = tagList;
    } else if (strcmp(key, "tag") == 0) {
        Tag *tag = new_value(sizeof(Tag));
        tag->id = copy_string(value);
        list_add(&session->tags, tag);
        reader->record = REC_TAG, reader->current = tag;
    } else if (strcmp(key, "workzone") == 0 || strcmp(key, "scan") == 0 || strcmp(key, "model") == 0) {
        Node *node = new_value(sizeof(Node));
        node->type = key[0] == 'w' ? NODE_WORKZONE : key[0] == 's' ? NODE_SCAN : NODE_MODEL;
        node->id = copy_string(value);
        node->original_pose.quaternion.w = 1;
        node->index = session->nodes.size;
        list_add(&session->nodes, node);
        reader->record = REC_NODE, reader->current = node;
        reader->mesh = node->type == NODE_WORKZONE ? NULL : node;
    } else if (strcmp(key, "material") == 0 && reader->mesh && reader->mesh->type == NODE_MODEL) {
        Material *material = new_value(sizeof(Material));
        list_add(&reader->mesh->materials, material);
        reader->record = REC_MATERIAL, reader->current = material;
    } else if (strcmp(key, "part") == 0 && reader->mesh) {
        MeshPart *part = new_value(sizeof(MeshPart));
        part->mesh_id = reader->mesh->id;
        part->id = (uint32_t)strtoul(value, NULL, 10);
        part->index = session->parts.size;
        list_add(&reader->mesh->parts, part);
        list_add(&session->parts, part);
        reader->record = REC_PART, reader->current = part;
    } else {
        bool known = false;
        switch (reader->record) {
        case REC_USER: known = read_user_field(reader->current, key, value); break;
        case REC_PROJECT:
            if (strcmp(key, "name") == 0)
                ((Project *)reader->current)->name = copy_string(value), known = true;
            break;
        case REC_TAG_LIST: known = read_tag_list_field(reader->current, key, value); break;
        case REC_TAG: known = read_tag_field(reader->current, key, value); break;
        case REC_NODE: known = read_node_field(reader->current, key, value); break;
        case REC_MATERIAL: known = read_material_field(reader->current, key, value); break;
        case REC_PART: known = read_part_field(reader->current, key, value); break;
        }
        if (!known)
            set_error(session, "%s:%d: unknown key", path, reader->line_number);
    }
}

/* Joins each node to its parent workzone once every line is read. */
static void link_nodes(ClientSession *session, const char *path)
{
    for (uint32_t i = 0; i < session->nodes.size; i++) {
        Node *node = session->nodes.items[i];
        if (!node->parent_id)
            continue;
        Node *parent = find_node(session, node->parent_id);
        if (!parent || parent->type != NODE_WORKZONE) {
            set_error(session, "%s: node parent not found (%d)", path, (int)i);
            continue;
        }
        node->parent = parent;
        list_add(&parent->children, node);
    }
}

static void read_file(ClientSession *session, const char *path)
{
    FILE *file = fopen(path, "r");
    if (!file) {
        set_error(session, "%s: data file not found (%d)", path, 0);
        return;
    }

    Reader reader = {session, REC_NONE, NULL, NULL, 0};
    char *line = NULL;
    size_t capacity = 0;
    ssize_t length;
    while ((length = getline(&line, &capacity, file)) >= 0) {
        reader.line_number++;
        while (length && (line[length - 1] == '\n' || line[length - 1] == '\r'))
            line[--length] = '\0';
        char *start = line;
        while (*start == ' ' || *start == '\t')
            start++;
        if (*start == '\0' || *start == '#')
            continue;
        read_line(&reader, start, path);
    }
    free(line);
    fclose(file);
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The URL names a data file, or a folder whose files are all read, in name order. */
static void load_data(ClientSession *session, const char *url)
{
    const char *prefix = "file://";
    if (!url || strncmp(url, prefix, strlen(prefix)) != 0) {
        set_error(session, "%s: only file:// URLs are served (%d)", url ? url : "(null)", 0);
        return;
    }
    const char *path = url + strlen(prefix);
    struct stat status;
    if (stat(path, &status) == 0 && S_ISDIR(status.st_mode)) {
        DIR *folder = opendir(path);
        List names = {0};
        struct dirent *entry;
        while (folder && (entry = readdir(folder)) != NULL) {
            char *name = malloc(strlen(path) + strlen(entry->d_name) + 2);
            sprintf(name, "%s/%s", path, entry->d_name);
            if (entry->d_name[0] != '.' && stat(name, &status) == 0 && S_ISREG(status.st_mode))
                list_add(&names, name);
            else
                free(name);
        }
        if (folder)
            closedir(folder);
        if (names.size)
            qsort(names.items, names.size, sizeof(void *), compare_names);
        for (uint32_t i = 0; i < names.size; i++) {
            read_file(session, names.items[i]);
            free(names.items[i]);
        }
        free(names.items);
    } else {
        read_file(session, path);
    }
    link_nodes(session, path);
}

/* ---------------------------------------------------------------- session */

API ClientSession *Client_session_create(const char *url)
{
    ClientSession *session = new_value(sizeof(ClientSession));
    session->references = 1;
    load_data(session, url);
    return session;
}

static void session_acquire(ClientSession *session)
{
    if (session)
        __atomic_add_fetch(&session->references, 1, __ATOMIC_SEQ_CST);
}

/* The data stays while a handler made on the session lives; it is not freed, only forgotten. */
static void session_release(ClientSession *session)
{
    if (session && __atomic_sub_fetch(&session->references, 1, __ATOMIC_SEQ_CST) == 0) {
        free(session->load_error);
        free(session);
    }
}

API void Client_session_release(ClientSession *session)
{
    session_release(session);
}

/* ---------------------------------------------------------------- errors */

typedef void (*ErrorCallback)(const int32_t *error, const char *description);

static void report(ErrorCallback callback, int32_t error, const char *description)
{
    if (callback)
        callback(&error, description);
}

/* Reports a session whose data could not be read; true when it did. */
static bool report_load_error(ClientSession *session, ErrorCallback callback, int32_t error)
{
    if (!session) {
        report(callback, ERR_UNKNOWN, "no client session");
        return true;
    }
    if (session->load_error) {
        report(callback, error, session->load_error);
        return true;
    }
    return false;
}

/* ---------------------------------------------------------------- users */

typedef struct {
    void (*on_users_fetched)(const List *users);
    ErrorCallback on_error;
} UserCallbacks;

typedef struct { UserCallbacks callbacks; ClientSession *session; } UserHandler;

API UserCallbacks *User_callbacks_create(void (*onUsersFetched)(const List *), ErrorCallback onError)
{
    UserCallbacks *callbacks = new_value(sizeof(UserCallbacks));
    callbacks->on_users_fetched = onUsersFetched;
    callbacks->on_error = onError;
    return callbacks;
}

API void User_callbacks_release(UserCallbacks *callbacks) { free(callbacks); }

API UserHandler *User_handler_create(const UserCallbacks *callbacks, ClientSession *session)
{
    UserHandler *handler = new_value(sizeof(UserHandler));
    if (callbacks)
        handler->callbacks = *callbacks;
    handler->session = session;
    session_acquire(session);
    return handler;
}

API void User_handler_release(UserHandler *handler)
{
    if (!handler)
        return;
    session_release(handler->session);
    free(handler);
}

API void User_handler_fetch_users(UserHandler *handler)
{
    if (!handler || report_load_error(handler->session, handler->callbacks.on_error, ERR_FILE_CORRUPTED_OR_MISSING))
        return;
    if (handler->callbacks.on_users_fetched)
        handler->callbacks.on_users_fetched(&handler->session->users);
}

API uint32_t Users_list_size(const List *users) { return list_size(users); }
API User *Users_list_at(const List *users, uint32_t index) { return list_at(users, index); }

API const char *User_id(const User *user) { return user->id; }
API const char *User_first_name(const User *user) { return user->first_name; }
API const char *User_last_name(const User *user) { return user->last_name; }
API const char *User_company(const User *user) { return user->company; }
API const char *User_title(const User *user) { return user->title; }
API const char *User_email(const User *user) { return user->email; }
API const char *User_avatar_uri(const User *user) { return user->avatar_uri; }
API const List *User_account_ids(const User *user) { return &user->account_ids; }
API uint32_t User_account_ids_list_size(const List *ids) { return list_size(ids); }
API const char *User_account_ids_list_at(const List *ids, uint32_t index) { return list_at(ids, index); }

/* ---------------------------------------------------------------- projects, tag lists, tags */

typedef struct {
    void (*on_projects_fetched)(const List *projects);
    void (*on_project_opened)(const Node *workzone);
    void (*on_tag_lists_fetched)(const List *tagLists);
    void (*on_tags_fetched)(const List *tags);
    ErrorCallback on_error;
} ProjectCallbacks;

typedef struct { ProjectCallbacks callbacks; ClientSession *session; } ProjectHandler;

API ProjectCallbacks *Project_callbacks_create(void (*onProjectsFetched)(const List *),
                                               void (*onProjectOpened)(const Node *),
                                               void (*onTagListsFetched)(const List *),
                                               void (*onTagsFetched)(const List *),
                                               ErrorCallback onError)
{
    ProjectCallbacks *callbacks = new_value(sizeof(ProjectCallbacks));
    callbacks->on_projects_fetched = onProjectsFetched;
    callbacks->on_project_opened = onProjectOpened;
    callbacks->on_tag_lists_fetched = onTagListsFetched;
    callbacks->on_tags_fetched = onTagsFetched;
    callbacks->on_error = onError;
    return callbacks;
}

API void Project_callbacks_release(ProjectCallbacks *callbacks) { free(callbacks); }

API ProjectHandler *Project_handler_create(const ProjectCallbacks *callbacks, ClientSession *session)
{
    ProjectHandler *handler = new_value(sizeof(ProjectHandler));
    if (callbacks)
        handler->callbacks = *callbacks;
    handler->session = session;
    session_acquire(session);
    return handler;
}

API void Project_handler_release(ProjectHandler *handler)
{
    if (!handler)
        return;
    session_release(handler->session);
    free(handler);
}

static Project *find_project(ClientSession *session, const char *id)
{
    for (uint32_t i = 0; i < session->projects.size; i++) {
        Project *project = session->projects.items[i];
        if (id && strcmp(project->id, id) == 0)
            return project;
    }
    return NULL;
}

API void Project_handler_fetch_projects(ProjectHandler *handler)
{
    if (!handler || report_load_error(handler->session, handler->callbacks.on_error, ERR_PROJECT_READING))
        return;
    if (handler->callbacks.on_projects_fetched)
        handler->callbacks.on_projects_fetched(&handler->session->projects);
}

/* Opens a project: its root workzone is the one that names the project. */
API void Project_handler_open_project(ProjectHandler *handler, const char *projectId)
{
    if (!handler || report_load_error(handler->session, handler->callbacks.on_error, ERR_PROJECT_READING))
        return;
    ClientSession *session = handler->session;
    if (!find_project(session, projectId)) {
        report(handler->callbacks.on_error, ERR_PROJECT_READING, "project not found");
        return;
    }
    for (uint32_t i = 0; i < session->nodes.size; i++) {
        Node *node = session->nodes.items[i];
        if (node->type == NODE_WORKZONE && !node->parent && node->project_id
            && strcmp(node->project_id, projectId) == 0) {
            if (handler->callbacks.on_project_opened)
                handler->callbacks.on_project_opened(node);
            return;
        }
    }
    report(handler->callbacks.on_error, ERR_WORKZONE_READING, "project has no root workzone");
}

/* A project without tag lists, or a tag list without tags, answers NotFound. */
API void Project_handler_fetch_tag_lists(ProjectHandler *handler, const char *projectId)
{
    if (!handler || report_load_error(handler->session, handler->callbacks.on_error, ERR_TAG_READING))
        return;
    ClientSession *session = handler->session;
    List found = {0};
    for (uint32_t i = 0; i < session->tag_lists.size; i++) {
        TagList *tagList = session->tag_lists.items[i];
        if (projectId && tagList->project_id && strcmp(tagList->project_id, projectId) == 0)
            list_add(&found, tagList);
    }
    if (found.size == 0)
        report(handler->callbacks.on_error, ERR_NOT_FOUND, "no tag list found for the project");
    else if (handler->callbacks.on_tag_lists_fetched)
        handler->callbacks.on_tag_lists_fetched(&found);
    free(found.items);
}

API void Project_handler_fetch_tags(ProjectHandler *handler, const char *projectId, const char *tagListId)
{
    if (!handler || report_load_error(handler->session, handler->callbacks.on_error, ERR_TAG_READING))
        return;
    ClientSession *session = handler->session;
    TagList *owner = NULL;
    for (uint32_t i = 0; i < session->tag_lists.size; i++) {
        TagList *tagList = session->tag_lists.items[i];
        if (tagListId && strcmp(tagList->id, tagListId) == 0 && projectId && tagList->project_id
            && strcmp(tagList->project_id, projectId) == 0)
            owner = tagList;
    }
    List found = {0};
    for (uint32_t i = 0; owner && i < session->tags.size; i++) {
        Tag *tag = session->tags.items[i];
        if (tag->tag_list_id && strcmp(tag->tag_list_id, owner->id) == 0)
            list_add(&found, tag);
    }
    if (found.size == 0)
        report(handler->callbacks.on_error, ERR_NOT_FOUND, "no tag found for the tag list");
    else if (handler->callbacks.on_tags_fetched)
        handler->callbacks.on_tags_fetched(&found);
    free(found.items);
}

API uint32_t Projects_list_size(const List *projects) { return list_size(projects); }
API Project *Projects_list_at(const List *projects, uint32_t index) { return list_at(projects, index); }
API const char *Project_id(const Project *project) { return project->id; }
API const char *Project_name(const Project *project) { return project->name; }

API uint32_t Tag_list_list_size(const List *tagLists) { return list_size(tagLists); }
API TagList *Tag_list_list_at(const List *tagLists, uint32_t index) { return list_at(tagLists, index); }
API uint32_t Tags_list_size(const List *tags) { return list_size(tags); }
API Tag *Tags_list_at(const List *tags, uint32_t index) { return list_at(tags, index); }

API const char *Tag_list_project_id(const TagList *tagList) { return tagList->project_id; }
API const char *Tag_list_workzone_id(const TagList *tagList) { return tagList->workzone_id; }
API const char *Tag_list_id(const TagList *tagList) { return tagList->id; }
API const DateTime *Tag_list_created_at(const TagList *tagList) { return &tagList->created_at; }
API const char *Tag_list_created_by(const TagList *tagList) { return tagList->created_by; }
API const DateTime *Tag_list_updated_at(const TagList *tagList) { return &tagList->updated_at; }
API const char *Tag_list_updated_by(const TagList *tagList) { return tagList->updated_by; }
API const char *Tag_list_name(const TagList *tagList) { return tagList->name; }
API const char *Tag_list_description(const TagList *tagList) { return tagList->description; }
API const ColorByte *Tag_list_color(const TagList *tagList) { return tagList->color; }
API const bool *Tag_list_pending(const TagList *tagList) { return tagList->pending; }
API const List *Tag_list_metadata_definitions(const TagList *tagList) { return tagList->metadata_definitions; }
API uint32_t Tag_metadata_definitions_list_size(const List *definitions) { return list_size(definitions); }
API MetadataDefinition *Tag_metadata_definitions_list_at(const List *definitions, uint32_t index) { return list_at(definitions, index); }
API const char *Tag_metadata_definition_id(const MetadataDefinition *definition) { return definition->id; }
API const char *Tag_metadata_definition_name(const MetadataDefinition *definition) { return definition->name; }

API const char *Tag_id(const Tag *tag) { return tag->id; }
API const char *Tag_tag_list_id(const Tag *tag) { return tag->tag_list_id; }
API const DateTime *Tag_created_at(const Tag *tag) { return &tag->created_at; }
API const char *Tag_created_by(const Tag *tag) { return tag->created_by; }
API const DateTime *Tag_updated_at(const Tag *tag) { return &tag->updated_at; }
API const char *Tag_updated_by(const Tag *tag) { return tag->updated_by; }
API const char *Tag_data_id(const Tag *tag) { return tag->data_id; }
API const char *Tag_sub_id(const Tag *tag) { return tag->sub_id; }
API const char *Tag_name(const Tag *tag) { return tag->name; }
API const BoundingBoxDouble *Tag_bounding_box(const Tag *tag) { return tag->bounding_box; }
API const OrientedBoundingBoxDouble *Tag_oriented_bounding_box(const Tag *tag) { return tag->oriented_bounding_box; }
API const List *Tag_model(const Tag *tag) { return tag->model; }
API uint32_t Tag_model_list_size(const List *model) { return list_size(model); }
API BoundingBoxDouble *Tag_model_list_at(const List *model, uint32_t index) { return list_at(model, index); }
API const char *Tag_class(const Tag *tag) { return tag->tag_class; }
API const CameraState *Tag_camera_state(const Tag *tag) { return tag->camera_state; }
API const double *Tag_unit(const Tag *tag) { return tag->unit; }
API const char *Tag_functional_system(const Tag *tag) { return tag->functional_system; }
API const char *Tag_description(const Tag *tag) { return tag->description; }
API const char *Tag_url(const Tag *tag) { return tag->url; }
API const double *Tag_confidence(const Tag *tag) { return tag->confidence; }
API const List *Tag_scan_uuids(const Tag *tag) { return tag->scan_uuids; }
API uint32_t Tag_scan_uuids_list_size(const List *uuids) { return list_size(uuids); }
API const char *Tag_scan_uuids_list_at(const List *uuids, uint32_t index) { return list_at(uuids, index); }
API const bool *Tag_needs_validation(const Tag *tag) { return tag->needs_validation; }
API const char *Tag_nature(const Tag *tag) { return tag->nature; }
API const List *Tag_custom_fields(const Tag *tag) { return tag->custom_fields; }
API uint32_t Tag_custom_fields_list_size(const List *fields) { return list_size(fields); }
API CustomField *Tag_custom_fields_list_at(const List *fields, uint32_t index) { return list_at(fields, index); }
API const char *Tag_custom_field_name(const CustomField *field) { return field->name; }
API const char *Tag_custom_field_value(const CustomField *field) { return field->value; }
API const List *Tag_metadata(const Tag *tag) { return tag->metadata; }
API uint32_t Tag_metadata_list_size(const List *metadata) { return list_size(metadata); }
API Metadata *Tag_metadata_list_at(const List *metadata, uint32_t index) { return list_at(metadata, index); }
API const char *Tag_metadata_id(const Metadata *metadata) { return metadata->id; }
API const char *Tag_metadata_value(const Metadata *metadata) { return metadata->value; }

API const Translation *Camera_state_position(const CameraState *state) { return state->position; }
API const Translation *Camera_state_target(const CameraState *state) { return state->target; }
API const Translation *Camera_state_rotation(const CameraState *state) { return state->rotation; }
API const char *Camera_state_view_direction(const CameraState *state) { return state->view_direction; }
API const Quaternion *Camera_state_rotation_quaternion(const CameraState *state) { return state->rotation_quaternion; }
API const double *Camera_state_fov(const CameraState *state) { return state->fov; }
API const double *Camera_state_overview_scale(const CameraState *state) { return state->overview_scale; }
API const bool *Camera_state_ortho(const CameraState *state) { return state->ortho; }
API const char *Camera_state_camera_type(const CameraState *state) { return state->camera_type; }

/* ---------------------------------------------------------------- nodes */

API const char *Node_name(const Node *node) { return node->name; }
API const char *Node_id(const Node *node) { return node->id; }

API const List *Workzone_children(const Node *workzone) { return &workzone->children; }
API uint32_t Workzone_children_list_size(const List *children) { return list_size(children); }
API Node *Workzone_children_list_at(const List *children, uint32_t index) { return list_at(children, index); }
API uintptr_t Workzone_children_list_type_at(const List *children, uint32_t index)
{
    Node *node = list_at(children, index);
    return node ? node->type : 3; /* Invalid */
}

/* The handler array of a mesh is indexed by part id, so the count is the highest id plus one. */
API uint32_t Mesh_nb_mesh_parts(const Node *mesh)
{
    uint32_t count = 0;
    for (uint32_t i = 0; i < mesh->parts.size; i++) {
        MeshPart *part = mesh->parts.items[i];
        if (part->id + 1 > count)
            count = part->id + 1;
    }
    return count;
}

API const Pose *Mesh_original_pose(const Node *mesh) { return &mesh->original_pose; }
API const Pose *Mesh_current_pose(const Node *mesh) { return mesh->current_pose; }
API const char *Mesh_creation_date(const Node *mesh) { return mesh->creation_date; }
API const char *Mesh_modification_date(const Node *mesh) { return mesh->modification_date; }
API const BoundingBox *Mesh_bounding_box(const Node *mesh) { return &mesh->bounding_box; }

API const PanoramicImage *Scan_panoramic_image(const Node *scan) { return &scan->panoramic_image; }
API uint32_t Panoramic_image_height(const PanoramicImage *image) { return image->height; }
API uint32_t Panoramic_image_width(const PanoramicImage *image) { return image->width; }
API float Panoramic_image_azimuth_left(const PanoramicImage *image) { return image->azimuth_left; }
API float Panoramic_image_azimuth_right(const PanoramicImage *image) { return image->azimuth_right; }
API float Panoramic_image_elevation_bottom(const PanoramicImage *image) { return image->elevation_bottom; }
API float Panoramic_image_elevation_top(const PanoramicImage *image) { return image->elevation_top; }

API const List *Model_materials(const Node *model) { return &model->materials; }
API uint32_t Model_materials_list_size(const List *materials) { return list_size(materials); }
API Material *Model_materials_list_at(const List *materials, uint32_t index) { return list_at(materials, index); }

API const ColorFloat *Material_ambient_color(const Material *material) { return material->ambient; }
API const ColorFloat *Material_diffuse_color(const Material *material) { return material->diffuse; }
API const ColorFloat *Material_specular_color(const Material *material) { return material->specular; }
API const float *Material_specular_exponent(const Material *material) { return material->specular_exponent; }
API const float *Material_shininess(const Material *material) { return material->shininess; }
API const float *Material_specular_roughness(const Material *material) { return material->specular_roughness; }
API const float *Material_transparency(const Material *material) { return material->transparency; }

/* ---------------------------------------------------------------- mesh parts */

API const char *Mesh_part_mesh_id(const MeshPart *part) { return part->mesh_id; }
API uint32_t Mesh_part_id(const MeshPart *part) { return part->id; }
API uint32_t Mesh_part_color_id(const MeshPart *part) { return part->color_id; }
API int32_t Mesh_part_lod(const MeshPart *part) { return part->lod; }
API const List *Mesh_part_vertices(const MeshPart *part) { return &part->vertices; }
API uint32_t Mesh_part_vertices_list_size(const List *vertices) { return list_size(vertices); }
API Vertex *Mesh_part_vertices_list_at(const List *vertices, uint32_t index) { return list_at(vertices, index); }
API const UIntList *Mesh_part_primitive_indices(const MeshPart *part) { return &part->primitive_indices; }
API uint32_t Mesh_part_primitive_indices_list_size(const UIntList *indices) { return indices->size; }
API uint32_t Mesh_part_primitive_indices_list_at(const UIntList *indices, uint32_t index)
{
    return index < indices->size ? indices->values[index] : 0;
}
API uint32_t Mesh_part_primitive_type(const MeshPart *part) { return part->primitive_type; }
API const uint32_t *Mesh_part_material_id(const MeshPart *part) { return part->material_id; }
API uint32_t Mesh_part_material_id_value(const uint32_t *materialId) { return *materialId; }

API const Vec3f *Vertex_position(const Vertex *vertex) { return &vertex->position; }
API const ColorByte *Vertex_color(const Vertex *vertex) { return vertex->color; }
API const uint16_t *Vertex_intensity(const Vertex *vertex) { return vertex->intensity; }
API uint16_t Vertex_intensity_value(const uint16_t *intensity) { return *intensity; }
API const Vec3f *Vertex_normal(const Vertex *vertex) { return vertex->normal; }

/* ---------------------------------------------------------------- plain value accessors */

API int32_t Date_time_year(const DateTime *value) { return value->year; }
API int32_t Date_time_month(const DateTime *value) { return value->month; }
API int32_t Date_time_day(const DateTime *value) { return value->day; }
API int32_t Date_time_hours(const DateTime *value) { return value->hours; }
API int32_t Date_time_minutes(const DateTime *value) { return value->minutes; }
API int32_t Date_time_seconds(const DateTime *value) { return value->seconds; }

API uint8_t Color_uint8_t_red(const ColorByte *color) { return color->r; }
API uint8_t Color_uint8_t_green(const ColorByte *color) { return color->g; }
API uint8_t Color_uint8_t_blue(const ColorByte *color) { return color->b; }
API float Color_float_red(const ColorFloat *color) { return color->r; }
API float Color_float_green(const ColorFloat *color) { return color->g; }
API float Color_float_blue(const ColorFloat *color) { return color->b; }

API float Position_x(const Vec3f *position) { return position->x; }
API float Position_y(const Vec3f *position) { return position->y; }
API float Position_z(const Vec3f *position) { return position->z; }
API float Normal_x(const Vec3f *normal) { return normal->x; }
API float Normal_y(const Vec3f *normal) { return normal->y; }
API float Normal_z(const Vec3f *normal) { return normal->z; }

API float Bounding_box_x_min(const BoundingBox *box) { return box->min[0]; }
API float Bounding_box_y_min(const BoundingBox *box) { return box->min[1]; }
API float Bounding_box_z_min(const BoundingBox *box) { return box->min[2]; }
API float Bounding_box_x_max(const BoundingBox *box) { return box->max[0]; }
API float Bounding_box_y_max(const BoundingBox *box) { return box->max[1]; }
API float Bounding_box_z_max(const BoundingBox *box) { return box->max[2]; }
API double Bounding_box_double_x_min(const BoundingBoxDouble *box) { return box->min[0]; }
API double Bounding_box_double_y_min(const BoundingBoxDouble *box) { return box->min[1]; }
API double Bounding_box_double_z_min(const BoundingBoxDouble *box) { return box->min[2]; }
API double Bounding_box_double_x_max(const BoundingBoxDouble *box) { return box->max[0]; }
API double Bounding_box_double_y_max(const BoundingBoxDouble *box) { return box->max[1]; }
API double Bounding_box_double_z_max(const BoundingBoxDouble *box) { return box->max[2]; }

API const Vec3f *Oriented_bounding_box_center(const OrientedBoundingBox *box) { return &box->center; }
API const Quaternion *Oriented_bounding_box_rotation(const OrientedBoundingBox *box) { return &box->rotation; }
API const Vec3f *Oriented_bounding_box_scale(const OrientedBoundingBox *box) { return &box->scale; }
API const Translation *Oriented_bounding_box_double_center(const OrientedBoundingBoxDouble *box) { return &box->center; }
API const Quaternion *Oriented_bounding_box_double_rotation(const OrientedBoundingBoxDouble *box) { return &box->rotation; }
API const Translation *Oriented_bounding_box_double_scale(const OrientedBoundingBoxDouble *box) { return &box->scale; }

API double Translation_x(const Translation *value) { return value->x; }
API double Translation_y(const Translation *value) { return value->y; }
API double Translation_z(const Translation *value) { return value->z; }
API Translation *Translation_create(double x, double y, double z)
{
    Translation *value = new_value(sizeof(Translation));
    value->x = x, value->y = y, value->z = z;
    return value;
}
API void Translation_release(Translation *value) { free(value); }

API double Quaternion_x(const Quaternion *value) { return value->x; }
API double Quaternion_y(const Quaternion *value) { return value->y; }
API double Quaternion_z(const Quaternion *value) { return value->z; }
API double Quaternion_w(const Quaternion *value) { return value->w; }
API Quaternion *Quaternion_create(double x, double y, double z, double w)
{
    Quaternion *value = new_value(sizeof(Quaternion));
    value->x = x, value->y = y, value->z = z, value->w = w;
    return value;
}
API void Quaternion_release(Quaternion *value) { free(value); }

API const Quaternion *Pose_quaternion(const Pose *pose) { return &pose->quaternion; }
API const Translation *Pose_translation(const Pose *pose) { return &pose->translation; }
API Pose *Pose_create(void)
{
    Pose *pose = new_value(sizeof(Pose));
    pose->quaternion.w = 1;
    return pose;
}
API void Pose_release(Pose *pose) { free(pose); }
API void Pose_set_quaternion(Pose *pose, const Quaternion *quaternion) { pose->quaternion = *quaternion; }
API void Pose_set_translation(Pose *pose, const Translation *translation) { pose->translation = *translation; }

/* ---------------------------------------------------------------- camera */

typedef struct {
    uint32_t mode;
    Pose pose;
    float near, far;
    uint32_t screen_width, screen_height;
    bool has_field_of_view, has_view_to_world_scale;
    float field_of_view, view_to_world_scale;
} Camera;

API Camera *Camera_create(void)
{
    Camera *camera = new_value(sizeof(Camera));
    camera->pose.quaternion.w = 1;
    return camera;
}
API void Camera_release(Camera *camera) { free(camera); }
API void Camera_set_mode(Camera *camera, uint32_t mode) { camera->mode = mode; }
API void Camera_set_pose(Camera *camera, const Pose *pose) { camera->pose = *pose; }
API void Camera_set_near(Camera *camera, float near) { camera->near = near; }
API void Camera_set_far(Camera *camera, float far) { camera->far = far; }
API void Camera_set_screen_width(Camera *camera, uint32_t width) { camera->screen_width = width; }
API void Camera_set_screen_height(Camera *camera, uint32_t height) { camera->screen_height = height; }
API void Camera_set_field_of_view(Camera *camera, const float *fieldOfView)
{
    camera->has_field_of_view = fieldOfView != NULL;
    if (fieldOfView)
        camera->field_of_view = *fieldOfView;
}
API void Camera_set_view_to_world_scale(Camera *camera, const float *scale)
{
    camera->has_view_to_world_scale = scale != NULL;
    if (scale)
        camera->view_to_world_scale = *scale;
}

/* ---------------------------------------------------------------- visibility buffer */

typedef struct { uint32_t *values; uint32_t size; } VisibilityBuffer;

API VisibilityBuffer *Visibility_buffer_create(uint32_t size)
{
    VisibilityBuffer *buffer = new_value(sizeof(VisibilityBuffer));
    buffer->values = calloc(size ? size : 1, sizeof(uint32_t));
    buffer->size = size;
    return buffer;
}

API VisibilityBuffer *Visibility_buffer_set_element_at(VisibilityBuffer *buffer, uint32_t index, uint32_t value)
{
    if (index < buffer->size)
        buffer->values[index] = value;
    return buffer;
}

API void Visibility_buffer_release(VisibilityBuffer *buffer)
{
    if (!buffer)
        return;
    free(buffer->values);
    free(buffer);
}

/* ---------------------------------------------------------------- scene */

typedef struct {
    void (*update_mesh_part)(const MeshPart *part);
    ErrorCallback on_error;
    void (*on_workzone_opened)(void);
} SceneCallbacks;

/*
 * The scene streams the mesh parts of the open workzone's scans and models: once a camera is
 * given, every shown node sends its parts of level of detail 0, each once while it stays shown;
 * a hidden node sends none. A visibility buffer lists the colour ids seen on screen, and the
 * shown nodes then send their finer parts (level of detail above 0) with those colour ids.
 */
typedef struct {
    SceneCallbacks callbacks;
    ClientSession *session;
    Node *workzone;
    bool has_camera;
    Camera camera;
    uint8_t *hidden; /* by node index */
    uint8_t *sent;   /* by part index */
    pthread_t stream; /* the answer to the last shown node, while one is pending */
    bool streaming;
} SceneHandler;

/* The scene's state is shared with the thread that answers a shown node. */
static pthread_mutex_t scene_lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

/* Waits for the pending answer to a shown node, if any; called without the lock held. */
static void finish_stream(SceneHandler *handler)
{
    if (handler->streaming) {
        pthread_join(handler->stream, NULL);
        handler->streaming = false;
    }
}

API SceneCallbacks *Scene_callbacks_create(void (*updateMeshPart)(const MeshPart *), ErrorCallback onError,
                                           void (*onWorkzoneOpened)(void))
{
    SceneCallbacks *callbacks = new_value(sizeof(SceneCallbacks));
    callbacks->update_mesh_part = updateMeshPart;
    callbacks->on_error = onError;
    callbacks->on_workzone_opened = onWorkzoneOpened;
    return callbacks;
}

API void Scene_callbacks_release(SceneCallbacks *callbacks) { free(callbacks); }

API SceneHandler *Scene_handler_create(const SceneCallbacks *callbacks, ClientSession *session)
{
    SceneHandler *handler = new_value(sizeof(SceneHandler));
    if (callbacks)
        handler->callbacks = *callbacks;
    handler->session = session;
    session_acquire(session);
    if (session) {
        handler->hidden = calloc(session->nodes.size + 1, 1);
        handler->sent = calloc(session->parts.size + 1, 1);
    }
    return handler;
}

API void Scene_handler_release(SceneHandler *handler)
{
    if (!handler)
        return;
    finish_stream(handler);
    session_release(handler->session);
    free(handler->hidden);
    free(handler->sent);
    free(handler);
}

static bool in_workzone(const Node *node, const Node *workzone)
{
    for (; node; node = node->parent)
        if (node == workzone)
            return true;
    return false;
}

/* The scan or model of the open workzone with this id, or NULL. */
static Node *scene_node(SceneHandler *handler, const char *id)
{
    Node *node = find_node(handler->session, id);
    if (!node || node->type == NODE_WORKZONE || !in_workzone(node, handler->workzone))
        return NULL;
    return node;
}

/* Sends the parts of the shown nodes that the filter selects and that were not sent yet. */
static void stream_parts(SceneHandler *handler, const VisibilityBuffer *buffer)
{
    ClientSession *session = handler->session;
    for (uint32_t n = 0; n < session->nodes.size; n++) {
        Node *node = session->nodes.items[n];
        if (node->type == NODE_WORKZONE || !in_workzone(node, handler->workzone))
            continue;
        for (uint32_t p = 0; p < node->parts.size; p++) {
            MeshPart *part = node->parts.items[p];
            if (handler->hidden[node->index])
                break;
            if (handler->sent[part->index])
                continue;
            bool selected = false;
            if (!buffer)
                selected = part->lod == 0;
            else
                for (uint32_t i = 0; i < buffer->size && part->lod > 0; i++)
                    selected |= buffer->values[i] == part->color_id;
            if (!selected)
                continue;
            handler->sent[part->index] = 1;
            if (handler->callbacks.update_mesh_part)
                handler->callbacks.update_mesh_part(part);
        }
    }
}

static void open_workzone_locked(SceneHandler *handler, const char *projectId, const char *workzoneId)
{
    if (!handler || report_load_error(handler->session, handler->callbacks.on_error, ERR_SCENE_FILE_NOT_FOUND))
        return;
    ClientSession *session = handler->session;
    Node *workzone = find_node(session, workzoneId);
    Node *root = workzone;
    while (root && root->parent)
        root = root->parent;
    if (!workzone || workzone->type != NODE_WORKZONE || !root->project_id || !projectId
        || strcmp(root->project_id, projectId) != 0) {
        report(handler->callbacks.on_error, ERR_SCENE_FILE_NOT_FOUND, "workzone not found in the project");
        return;
    }
    handler->workzone = workzone;
    memset(handler->hidden, 0, session->nodes.size);
    memset(handler->sent, 0, session->parts.size);
    if (handler->callbacks.on_workzone_opened)
        handler->callbacks.on_workzone_opened();
    if (handler->has_camera)
        stream_parts(handler, NULL);
}

static void update_camera_locked(SceneHandler *handler, const Camera *camera)
{
    if (!handler || !camera)
        return;
    if (!handler->workzone) {
        report(handler->callbacks.on_error, ERR_WORKZONE_NOT_OPENED, "no workzone is open");
        return;
    }
    handler->camera = *camera;
    handler->has_camera = true;
    stream_parts(handler, NULL);
}

static void hide_node_locked(SceneHandler *handler, const char *nodeId)
{
    if (!handler)
        return;
    if (!handler->workzone) {
        report(handler->callbacks.on_error, ERR_WORKZONE_NOT_OPENED, "no workzone is open");
        return;
    }
    Node *node = scene_node(handler, nodeId);
    if (!node) {
        report(handler->callbacks.on_error, ERR_UNKNOWN_NODE, "unknown node");
        return;
    }
    handler->hidden[node->index] = 1;
    for (uint32_t p = 0; p < node->parts.size; p++)
        handler->sent[((MeshPart *)node->parts.items[p])->index] = 0;
}

/* The answer to a shown node: its parts, sent a moment after the call from another thread. */
static void *stream_later(void *arg)
{
    SceneHandler *handler = arg;
    struct timespec pause = { 0, 20 * 1000 * 1000 };
    nanosleep(&pause, NULL);
    pthread_mutex_lock(&scene_lock);
    if (handler->workzone && handler->has_camera)
        stream_parts(handler, NULL);
    pthread_mutex_unlock(&scene_lock);
    return NULL;
}

static void show_node_locked(SceneHandler *handler, const char *nodeId)
{
    if (!handler)
        return;
    if (!handler->workzone) {
        report(handler->callbacks.on_error, ERR_WORKZONE_NOT_OPENED, "no workzone is open");
        return;
    }
    Node *node = scene_node(handler, nodeId);
    if (!node) {
        report(handler->callbacks.on_error, ERR_UNKNOWN_NODE, "unknown node");
        return;
    }
    handler->hidden[node->index] = 0;
    if (handler->has_camera)
        handler->streaming = pthread_create(&handler->stream, NULL, stream_later, handler) == 0;
}

static void update_visibility_buffer_locked(SceneHandler *handler, const VisibilityBuffer *buffer)
{
    if (!handler || !buffer)
        return;
    if (!handler->workzone) {
        report(handler->callbacks.on_error, ERR_WORKZONE_NOT_OPENED, "no workzone is open");
        return;
    }
    stream_parts(handler, buffer);
}

API void Scene_handler_open_workzone(SceneHandler *handler, const char *projectId, const char *workzoneId)
{
    if (handler)
        finish_stream(handler);
    pthread_mutex_lock(&scene_lock);
    open_workzone_locked(handler, projectId, workzoneId);
    pthread_mutex_unlock(&scene_lock);
}

API void Scene_handler_update_camera(SceneHandler *handler, const Camera *camera)
{
    if (handler)
        finish_stream(handler);
    pthread_mutex_lock(&scene_lock);
    update_camera_locked(handler, camera);
    pthread_mutex_unlock(&scene_lock);
}

API void Scene_handler_hide_node(SceneHandler *handler, const char *nodeId)
{
    if (handler)
        finish_stream(handler);
    pthread_mutex_lock(&scene_lock);
    hide_node_locked(handler, nodeId);
    pthread_mutex_unlock(&scene_lock);
}

API void Scene_handler_show_node(SceneHandler *handler, const char *nodeId)
{
    if (handler)
        finish_stream(handler);
    pthread_mutex_lock(&scene_lock);
    show_node_locked(handler, nodeId);
    pthread_mutex_unlock(&scene_lock);
}

API void Scene_handler_update_visibility_buffer(SceneHandler *handler, const VisibilityBuffer *buffer)
{
    if (handler)
        finish_stream(handler);
    pthread_mutex_lock(&scene_lock);
    update_visibility_buffer_locked(handler, buffer);
    pthread_mutex_unlock(&scene_lock);
}
