<?php
// Stand-in for the organisation's portal (stubs/portal): the registrations it keeps, in a JSON file
// in the system's temp folder (LORBEVIK_PORTAL_STORE names another). Not the real portal.
function portal_store_path() {
    $path = getenv('LORBEVIK_PORTAL_STORE');
    return $path ? $path : sys_get_temp_dir() . '/lorbevik_portal_registrations.json';
}

function portal_load() {
    $raw = @file_get_contents(portal_store_path());
    $all = $raw ? json_decode($raw, true) : null;
    return is_array($all) ? $all : array();
}
